namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Where a failed backdrop sample is reported. The first failure of the process is passed on once;
/// the border that failed draws its plain background.
/// </summary>
public static class BackdropSampling
{
    private static int _reported;

    public static Action<Exception>? FailureReporter { get; set; }

    public static Action<string>? FailureOperationLogger { get; set; }

    internal static void ReportFailure(Exception exception)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0)
            return;

        try
        {
            FailureReporter?.Invoke(exception);
            FailureOperationLogger?.Invoke($"Backdrop sampling failed: {exception.Message}");
        }
        catch
        {
            // A reporter that throws must not break rendering.
        }
    }
}
