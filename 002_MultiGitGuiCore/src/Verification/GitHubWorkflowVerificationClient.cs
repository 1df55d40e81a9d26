/*
 * Declares a disposable client interface and an implementation that receives its HttpClient
 * through the constructor.
 */
namespace MultiGitGui.Core.Verification;

using MultiGitGui.Core.Update;
using System.Text.Json;

public interface IGitHubWorkflowVerificationClient : IDisposable {
}

public sealed class GitHubWorkflowVerificationClient(HttpClient httpClient) : IGitHubWorkflowVerificationClient {
}
