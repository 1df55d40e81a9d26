/*
 * Collects feedback text plus an optional nickname and contact, and submits them with a
 * system-info string through the feedback client, closing the dialog with true on success. Change
 * hooks keep CanSubmit and the submit command in step with the input and the busy flag. Cancel and
 * Dispose cancel an in-flight request through a per-submission token source, and the _closed and
 * _disposed flags keep a late completion from closing twice or showing an error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Git;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class FeedbackDialogViewModel : DialogViewModelBase<bool>, IDisposable
{
    /// <summary>
    /// These caps are enforced only through CanSubmit; the content cap also feeds the counter
    /// label.
    /// </summary>
    private const int ContentLimit = 2000;
    private const int NicknameLimit = 64;
    private const int ContactLimit = 128;

    private readonly IFeedbackClient _client;
    private readonly ILocalizationService _localization;
    private CancellationTokenSource? _submitCancellation;
    private bool _closed;
    private bool _disposed;

    public FeedbackDialogViewModel(IFeedbackClient client, ILocalizationService localization, IGitEnvironment git)
    {
        _client = client;
        _localization = localization;
        // Built once, falling back to 1.0.0 when the assembly has no version; ToString(3) keeps
        // three version parts.
        SystemInfo = FeedbackSystemInfo.Describe(
            typeof(FeedbackDialogViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            git.Executable.VersionText,
            localization.Culture.Name);
    }

    public string Title => _localization.Get("FeedbackTitle");
    public string SystemInfo { get; }
    public int ContentLength => Content.Length;
    public string ContentCounterLabel => _localization.Format("FeedbackContentCounter", ContentLength, ContentLimit);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty] private string _nickname = string.Empty;
    [ObservableProperty] private string _contact = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ContentLength))] [NotifyPropertyChangedFor(nameof(ContentCounterLabel))]
    private string _content = string.Empty;

    /// <summary>
    /// Whitespace-only content is rejected, but the caps compare untrimmed lengths, so surrounding
    /// spaces count toward the limits.
    /// </summary>
    public bool CanSubmit =>
        !IsBusy &&
        Content.Trim().Length > 0 &&
        Content.Length <= ContentLimit &&
        Nickname.Length <= NicknameLimit &&
        Contact.Length <= ContactLimit;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        if (_disposed || _closed)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        // Replaces any leftover source so Cancel and Dispose reach the current request.
        _submitCancellation?.Dispose();
        _submitCancellation = new CancellationTokenSource();
        try
        {
            await _client.SubmitAsync(
                new FeedbackRequest { Nickname = Optional(Nickname), Contact = Optional(Contact), Os = SystemInfo, Content = Content.Trim() },
                _submitCancellation.Token);
            // Cancel may already have closed the dialog during the await; this guard keeps Close
            // from running twice.
            if (!_closed)
            {
                _closed = true;
                Close(true);
            }
        }
        catch (OperationCanceledException) when (!_disposed && !_closed)
        {
            // Reached only when cancellation arrives while the dialog is open and undisposed;
            // cancellations caused by Cancel or Dispose fall to the silent handler below.
            ErrorMessage = _localization.Get("FeedbackCanceled");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ErrorMessage = _localization.Format("FeedbackFailed", exception.Message);
        }
        finally
        {
            IsBusy = false;
            _submitCancellation?.Dispose();
            _submitCancellation = null;
        }
    }

    protected override void Cancel()
    {
        if (_closed)
        {
            return;
        }

        // Set before cancelling so the awaiting SubmitAsync treats the resulting cancellation as
        // silent instead of showing an error.
        _closed = true;
        _submitCancellation?.Cancel();
        Close(false);
    }

    partial void OnNicknameChanged(string value) => NotifySubmitStateChanged();
    partial void OnContactChanged(string value) => NotifySubmitStateChanged();
    partial void OnContentChanged(string value) => NotifySubmitStateChanged();
    partial void OnIsBusyChanged(bool value) => SubmitCommand.NotifyCanExecuteChanged();

    private void NotifySubmitStateChanged()
    {
        OnPropertyChanged(nameof(CanSubmit));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Blank fields become null and others are trimmed, e.g. "  abc " becomes "abc".
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Cancels without closing; the flag blocks new submissions and silences the pending one's
        // cancellation.
        _disposed = true;
        _submitCancellation?.Cancel();
        _submitCancellation?.Dispose();
        _submitCancellation = null;
    }
}
