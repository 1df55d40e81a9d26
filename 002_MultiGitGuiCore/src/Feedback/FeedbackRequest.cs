/*
 * Mutable feedback payload; FeedbackClient enforces these limits before sending, and OsMaxLength
 * also caps FeedbackSystemInfo output.
 */
namespace MultiGitGui.Core.Feedback;

public sealed class FeedbackRequest
{
    public const int NicknameMaxLength = 64;
    public const int ContactMaxLength = 128;
    public const int OsMaxLength = 128;
    public const int ContentMaxLength = 2000;

    public string? Nickname { get; set; }

    public string? Contact { get; set; }

    public string? Os { get; set; }

    public string? Content { get; set; }
}
