/*
 * Gives dialog view models a shared close path and a progress display. Subclasses call Close with
 * a typed result, and the boxed result is handed to the Completed callback set by the host. Three
 * observable fields drive the derived progress properties. The change hooks raise notifications
 * for those derived values because the generated setters announce only the field itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MultiGitGui.App.ViewModels.Dialogs;

public abstract partial class DialogViewModelBase<TResult> : ObservableObject, IDialogViewModel
{
    public Action<object?>? Completed { get; set; }

    /// <summary>
    /// For a dialog that is an IAsyncDialogLifecycle, CompleteAsyncWork runs before Completed
    /// receives the result.
    /// </summary>
    protected void Close(TResult result)
    {
        if (this is IAsyncDialogLifecycle lifecycle)
            lifecycle.CompleteAsyncWork();

        Completed?.Invoke(result);
    }

    [RelayCommand]
    protected virtual void Cancel() => Close(default!);

    /// <summary>
    /// Goes through the virtual Cancel, so a subclass's cancel result is used instead of default.
    /// </summary>
    public void RequestCancel() => Cancel();

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private int _workCompleted;

    [ObservableProperty]
    private int _workTotal;

    public bool ShowWorkProgress => IsRefreshing && WorkTotal > 0;

    public bool IsIndeterminate => IsRefreshing && WorkTotal == 0;

    /// <summary>
    /// For example, while refreshing with 3 of 4 done this gives "3/4" and WorkFraction 0.75. A
    /// total of zero gives the indeterminate state and a null status.
    /// </summary>
    public string? WorkStatus => !IsRefreshing || WorkTotal <= 0 ? null : $"{WorkCompleted}/{WorkTotal}";

    public double WorkFraction => WorkTotal <= 0 ? 0 : WorkCompleted / (double)WorkTotal;

    protected virtual void OnRefreshingChanged(bool isRefreshing)
    {
    }

    partial void OnIsRefreshingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowWorkProgress));
        OnPropertyChanged(nameof(IsIndeterminate));
        OnPropertyChanged(nameof(WorkStatus));
        OnPropertyChanged(nameof(WorkFraction));
        OnRefreshingChanged(value);
    }

    partial void OnWorkCompletedChanged(int value)
    {
        OnPropertyChanged(nameof(ShowWorkProgress));
        OnPropertyChanged(nameof(WorkStatus));
        OnPropertyChanged(nameof(WorkFraction));
    }

    partial void OnWorkTotalChanged(int value)
    {
        OnPropertyChanged(nameof(ShowWorkProgress));
        OnPropertyChanged(nameof(IsIndeterminate));
        OnPropertyChanged(nameof(WorkStatus));
        OnPropertyChanged(nameof(WorkFraction));
    }
}
