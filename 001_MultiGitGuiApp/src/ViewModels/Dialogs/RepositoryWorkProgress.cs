/*
 * A progress sink that ignores each update's content and passes a running count, incremented
 * atomically on every report, to the callback given at construction.
 */
namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record RepositoryWorkUpdate(string RepositoryPath, string RepositoryName);

public sealed class RepositoryWorkProgress : IProgress<RepositoryWorkUpdate>
{
	private readonly Action<int> _onReported;
	private int _completed;

	public RepositoryWorkProgress(Action<int> onReported)
	{
		_onReported = onReported;
	}

	public void Report(RepositoryWorkUpdate value)
	{
		_onReported(Interlocked.Increment(ref _completed));
	}
}
