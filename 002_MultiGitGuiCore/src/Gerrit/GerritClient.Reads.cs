namespace MultiGitGui.Core.Gerrit;

using MultiGitGui.Core.Git;
using System.Net.Http.Json;
using System.Text.Json;

public sealed partial class GerritClient {
}
