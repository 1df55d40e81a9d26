namespace MultiGitGui.Core.Feedback;

/// <summary>Sends user feedback to the feedback endpoint.</summary>
public interface IFeedbackClient
{
    /// <summary>Throws when the request is invalid or the server refuses it.</summary>
    Task SubmitAsync(FeedbackRequest request, CancellationToken cancellationToken);
}
