namespace MultiGitGui.App.Services;

/// <summary>Launches the host platform's file manager, terminal, browser and default apps, and writes the clipboard.</summary>
public interface IShellService
{
    void RevealInFileManager(string path);

    void OpenTerminal(string path);

    void OpenWithDefaultApp(string path);

    void OpenUrl(string url);

    Task CopyTextAsync(string text);
}
