namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Git;

public sealed partial class GerritClient : IGerritChangeApi {
}
