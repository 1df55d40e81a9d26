using Avalonia.Input.Platform;

namespace MultiGitGui.DiffTool.Editor;

/// <summary>Adapts an Avalonia platform clipboard to <see cref="IDiffClipboard"/>.</summary>
internal sealed class AvaloniaClipboard(IClipboard inner) : IDiffClipboard
{
    /// <summary>
    /// Passes the platform clipboard's result through unchanged, including a null result.
    /// </summary>
    public Task<string?> TryGetTextAsync() => inner.TryGetTextAsync();

    public Task SetTextAsync(string? text) => inner.SetTextAsync(text);
}
