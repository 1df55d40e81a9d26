/*
 * Holds the display state of one toast: its kind, message, optional detail, progress counts and
 * per-item result tallies, plus computed flags the view binds to. The toolkit's source generator
 * turns each attributed field into a notifying property, and the attributes list which computed
 * properties to re-announce when that field changes. The callbacks for dismiss, hover and opening
 * details are attached after construction. Until they are attached, the matching commands and the
 * hover change do nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

public partial class ToastItemViewModel : ObservableObject
{
    /// <summary>
    /// Set only in the constructor, so ShowCancel never needs a separate change notification for
    /// it.
    /// </summary>
    private readonly Action? _onCancel;
    private Action? _onDismiss;
    /// <summary>
    /// Replaced through SetOpenDetails; CanOpenSummary and OpenDetails both read it.
    /// </summary>
    private Action? _onOpenDetails;
    private Action<bool>? _onPointerOverChanged;

    /// <summary>
    /// Every property computed from Kind must appear in this list, or the view keeps showing its
    /// stale value after a kind change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsSuccess))]
    [NotifyPropertyChangedFor(nameof(IsWarning))]
    [NotifyPropertyChangedFor(nameof(IsError))]
    [NotifyPropertyChangedFor(nameof(IsInfo))]
    [NotifyPropertyChangedFor(nameof(IsResult))]
    [NotifyPropertyChangedFor(nameof(CanOpenSummary))]
    [NotifyPropertyChangedFor(nameof(ShowCancel))]
    [NotifyPropertyChangedFor(nameof(DisplayDetail))]
    [NotifyPropertyChangedFor(nameof(ShowDetailRow))]
    private ToastKind _kind;

    [ObservableProperty]
    private bool _isPersistent;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail))]
    [NotifyPropertyChangedFor(nameof(DisplayDetail))]
    [NotifyPropertyChangedFor(nameof(ShowDetailRow))]
    private string? _detail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressLabel))]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    [NotifyPropertyChangedFor(nameof(PercentLabel))]
    private int _completed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgressLabel))]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    [NotifyPropertyChangedFor(nameof(PercentLabel))]
    private int _total;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgressLabel))]
    private bool _isIndeterminate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSucceeded))]
    private int _succeededCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailed))]
    private int _failedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSkipped))]
    private int _skippedCount;

    [ObservableProperty]
    private bool _isClosing;

    [ObservableProperty]
    private bool _isPointerOver;

    internal System.Threading.CancellationTokenSource? DismissalCts;

    public ToastItemViewModel(string message, ToastKind kind, Action? onCancel = null)
    {
        Message = message;
        Kind = kind;
        _onCancel = onCancel;
    }

    internal void BindServiceCallbacks(Action onDismiss, Action<bool> onPointerOverChanged)
    {
        _onDismiss = onDismiss;
        _onPointerOverChanged = onPointerOverChanged;
    }

    internal void SetOpenDetails(Action? onOpenDetails)
    {
        _onOpenDetails = onOpenDetails;
    }

    public bool IsRunning => Kind == ToastKind.Running;
    public bool ShowCancel => IsRunning && _onCancel != null;
    public bool IsSuccess => Kind == ToastKind.Success;
    public bool IsWarning => Kind == ToastKind.Warning;
    public bool IsError => Kind == ToastKind.Error;
    public bool IsInfo => Kind == ToastKind.Info;
    public bool IsResult => Kind is ToastKind.Success or ToastKind.Warning or ToastKind.Error;

    /// <summary>
    /// Result toasts that open the batch summary when the user clicks the body.
    /// </summary>
    public bool CanOpenSummary => IsResult && _onOpenDetails != null;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// While running, a blank detail is replaced by localized waiting text; other kinds return
    /// Detail unchanged, including null.
    /// </summary>
    public string? DisplayDetail =>
        IsRunning ? (HasDetail ? Detail : Loc.Get("ToastPleaseWait")) : Detail;

    /// <summary>
    /// Collapsed entirely when a result toast has no detail — no empty message-box box.
    /// </summary>
    public bool ShowDetailRow => IsRunning || HasDetail;

    public string ProgressLabel => $"{Completed}/{Total}";

    /// <summary>
    /// A non-positive Total yields 0. Completed 2 of Total 3 gives 66.67, shown as 67. Math.Round's
    /// default to-even rounding turns 1 of 8 (12.5) into 12. The clamp caps a Completed above Total
    /// at 100.
    /// </summary>
    public int ProgressPercent =>
        Total <= 0 ? 0 : Math.Clamp((int)Math.Round(Completed * 100.0 / Total), 0, 100);

    public string PercentLabel => $"{ProgressPercent}%";

    /// <summary>
    /// The count is hidden for indeterminate or zero-total progress, where "0/0" would mislead.
    /// </summary>
    public bool ShowProgressLabel => IsRunning && !IsIndeterminate && Total > 0;

    public bool HasSucceeded => SucceededCount > 0;
    public bool HasFailed => FailedCount > 0;
    public bool HasSkipped => SkippedCount > 0;

    /// <summary>
    /// Generated hook that forwards each hover change to the bound callback.
    /// </summary>
    partial void OnIsPointerOverChanged(bool value) => _onPointerOverChanged?.Invoke(value);

    [RelayCommand]
    private void Cancel() => _onCancel?.Invoke();

    [RelayCommand]
    private void Dismiss() => _onDismiss?.Invoke();

    [RelayCommand]
    private void OpenDetails()
    {
        // Without a details action nothing happens, not even dismissal.
        if (_onOpenDetails == null)
        {
            return;
        }

        // The details action runs first, and the toast is dismissed only after it returns.
        _onOpenDetails();
        _onDismiss?.Invoke();
    }
}
