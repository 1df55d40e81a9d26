namespace MultiGitGui.Core.Feedback;

using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// Sends feedback over the HttpClient it is given to an endpoint chosen by the provider.
/// </summary>
public sealed partial class FeedbackClient(HttpClient httpClient, IFeedbackEndpointProvider endpointProvider) : IDisposable {
}
