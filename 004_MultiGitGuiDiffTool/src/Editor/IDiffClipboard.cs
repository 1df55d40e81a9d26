namespace MultiGitGui.DiffTool.Editor;

/// <summary>Clipboard text access for the diff editor, so the view model needs no platform clipboard.</summary>
public interface IDiffClipboard
{
    /// <summary>Text on the clipboard, or <see langword="null"/> when it holds none.</summary>
    Task<string?> TryGetTextAsync();

    Task SetTextAsync(string? text);
}
