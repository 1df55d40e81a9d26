/*
 * Runs cancellable preview work for Git dialogs and tracks a generation counter, so only the
 * latest run may report errors, clear the refreshing flag or dispose its cancellation source. Each
 * run links its own source to a dialog-wide lifetime source. CancelAsyncWork abandons the current
 * run, while CompleteAsyncWork and Cancel also end the lifetime. ValidateAndConfirmAsync stops
 * previews, revalidates with progress and asks for confirmation. It rejects the result if the
 * input version moved in the meantime.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.App.Resources;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Base class for dialogs whose previews run Git asynchronously and must
/// ignore stale work.
/// </summary>
public abstract partial class AsyncGitDialogViewModelBase<TResult> : DialogViewModelBase<TResult>, IAsyncDialogLifecycle
{
	private readonly ILocalizationService _localization;
	private readonly IDialogService _dialogs;
	private readonly CancellationTokenSource _lifetime = new();
	private CancellationTokenSource? _backgroundCancellation;
	/// <summary>
	/// Every run start and every CancelAsyncWork bump this value. A run whose captured value no
	/// longer matches is stale.
	/// </summary>
	private long _workGeneration;
	/// <summary>
	/// Counts user edits made through MarkEdited, so a confirmation can detect input that changed
	/// while it waited.
	/// </summary>
	private long _inputVersion;
	private Task _previewRefresh = Task.CompletedTask;

	[ObservableProperty]
	private bool _isFinalizing;

	protected AsyncGitDialogViewModelBase(
		ILocalizationService localization,
		IDialogService dialogs)
	{
		_localization = localization;
		_dialogs = dialogs;
	}

	public ILocalizationService Localization => _localization;

	protected IDialogService Dialogs => _dialogs;

	protected CancellationToken LifetimeToken => _lifetime.Token;

	protected long InputVersion => Volatile.Read(ref _inputVersion);

	protected void MarkEdited()
	{
		Interlocked.Increment(ref _inputVersion);
	}

	public virtual Task OnShownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public void CancelAsyncWork()
	{
		Interlocked.Increment(ref _workGeneration);
		var cancellation = Interlocked.Exchange(ref _backgroundCancellation, null);
		if (cancellation is not null)
		{
			// Tolerates a source that its finishing run has already disposed.
			try { cancellation.Cancel(); }
			catch (ObjectDisposedException) { }
			cancellation.Dispose();
		}
		IsRefreshing = false;
	}

	public void CompleteAsyncWork()
	{
		CancelAsyncWork();
		// After this the lifetime token is cancelled, so any later RunBackgroundAsync work sees a
		// cancelled linked token at once.
		_lifetime.Cancel();
	}

	protected override void Cancel()
	{
		CompleteAsyncWork();
		Close(default);
	}

	protected bool IsCurrentWork(long generation) => generation == Volatile.Read(ref _workGeneration);

	/// <summary>
	/// Completes when the most recently started background run finishes.
	/// </summary>
	protected Task PreviewRefresh => _previewRefresh;

	/// <summary>
	/// Runs background work with a fresh work generation and a linked
	/// cancellation source. Cancellation is swallowed; other errors of the
	/// current work are passed to OnBackgroundError.
	/// </summary>
	protected async Task RunBackgroundAsync(
		Func<CancellationToken, Task> work)
	{
		var generation = Interlocked.Increment(ref _workGeneration);
		// Cancelling the previous source stops the older run, whose finally block then sees a
		// newer generation and leaves IsRefreshing and the new source alone. Example: run A holds
		// generation 1, run B takes 2 and cancels A, and A finishes without cleanup.
		var oldCancellation = Interlocked.Exchange(ref _backgroundCancellation, null);
		oldCancellation?.Cancel();
		oldCancellation?.Dispose();

		var cancellation = new CancellationTokenSource();
		_backgroundCancellation = cancellation;
		// Continuations run asynchronously, so code awaiting PreviewRefresh does not run inline
		// inside this finally block.
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		_previewRefresh = completion.Task;
		try
		{
			try
			{
				IsRefreshing = true;
				WorkCompleted = 0;
				using var linked = CancellationTokenSource.CreateLinkedTokenSource(
					cancellation.Token,
					_lifetime.Token);
				await work(linked.Token);
			}
			catch (OperationCanceledException)
			{
				// A replacement or close cancelled this completion.
			}
			catch (Exception ex)
			{
				if (IsCurrentWork(generation))
					OnBackgroundError(ex);
			}
		}
		finally
		{
			completion.TrySetResult();
			if (IsCurrentWork(generation))
			{
				IsRefreshing = false;
				// Clears the field only if no other source has replaced it, then disposes this
				// run's source.
				if (ReferenceEquals(Volatile.Read(ref _backgroundCancellation), cancellation))
					Interlocked.CompareExchange(ref _backgroundCancellation, null, cancellation);
				cancellation.Dispose();
			}
		}
	}

	/// <summary>
	/// Hook invoked when the current background work throws a
	/// non-cancellation exception.
	/// </summary>
	protected virtual void OnBackgroundError(Exception ex)
	{
	}

	protected IProgress<RepositoryWorkUpdate> BeginWork(int total)
	{
		WorkTotal = total;
		WorkCompleted = 0;
		// Each BeginWork creates a new counter that starts at zero, and every count is posted
		// through UiThread.Post before it is assigned.
		return new RepositoryWorkProgress(completed => UiThread.Post(() => WorkCompleted = completed));
	}

	protected async Task<PreparedOperation<TItem>?> ValidateAndConfirmAsync<TItem>(
		OperationPlan<TItem> baseline,
		int totalCount,
		Func<IProgress<RepositoryWorkUpdate>, CancellationToken, Task<OperationPlan<TItem>>> validate,
		Func<string, string>? pathToName = null,
		string? staticWarning = null)
	{
		CancelAsyncWork();
		var version = InputVersion;
		IsFinalizing = true;
		IsRefreshing = true;
		try
		{
			var progress = BeginWork(totalCount);
			// Uses only the lifetime token, so later preview runs or CancelAsyncWork do not cancel
			// this validation.
			var live = await validate(progress, _lifetime.Token);
			if (InputVersion != version)
				return null;
			if (await LivePlanConfirmation.ConfirmOrNullAsync(
				baseline,
				live,
				pathToName,
				staticWarning,
				_localization,
				_dialogs,
				_lifetime.Token) is null)
				return null;
			// When every plan is blocked there is nothing to run, but an empty plan list still
			// yields a PreparedOperation.
			if (live.Plans.Count > 0 && live.Plans.All(plan => plan.BlockingIssue is not null))
				return null;
			return new PreparedOperation<TItem>
			{
				Plans = live.Plans,
				InputVersion = version
			};
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		finally
		{
			IsFinalizing = false;
			IsRefreshing = false;
		}
	}

	protected virtual void OnFinalizingChanged(bool value)
	{
	}

	partial void OnIsFinalizingChanged(bool value) => OnFinalizingChanged(value);
}
