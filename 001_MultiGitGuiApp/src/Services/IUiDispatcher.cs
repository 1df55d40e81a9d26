namespace MultiGitGui.App.Services;

/// <summary>Runs an action on the UI thread, so services need no direct Avalonia references.</summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
