namespace MultiGitGui.Core.Gerrit;

using System.Text.Json;

public sealed partial class GerritClient {
}
