namespace MultiGitGui.App.Services;

/// <summary>The kind of a toast: a running progress toast or a result.</summary>
public enum ToastKind
{
    Info,
    Running,
    Success,
    Warning,
    Error,
}

/// <summary>Drives one progress toast from start to its result.</summary>
public interface IToastHandle
{
    void Report(int completed, int succeeded, int failed, int skipped, string? detail = null);

    void ReportDetail(string? detail);

    /// <summary>Starts a new phase: the bar restarts from zero with a new text and total.</summary>
    void ReportPhase(string operation, int total);

    /// <summary>Turns the toast into a success result; <paramref name="reveal"/> opens its details.</summary>
    void CompleteSuccess(string message, Action? reveal = null);

    /// <summary>A warning result that closes by itself unless <paramref name="autoDismiss"/> is false.</summary>
    void CompleteWarning(string message, Action? reveal = null, bool autoDismiss = true);

    /// <summary>Error results stay until dismissed.</summary>
    void CompleteError(string message, Action? reveal = null);

    void Dismiss();
}
