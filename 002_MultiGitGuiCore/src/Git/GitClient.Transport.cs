namespace MultiGitGui.Core.Git;

using MultiGitGui.Core.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

public sealed partial class GitClient {
}
