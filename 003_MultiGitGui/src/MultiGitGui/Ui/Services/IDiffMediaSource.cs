using MultiGitGui.Ui.ViewModels;

namespace MultiGitGui.Ui.Services;

/// <summary>Reads the bytes of one side of a diffed file for the image and binary panes.</summary>
public interface IDiffMediaSource
{
    /// <summary>Returns the side's bytes, or null when that side has no content.</summary>
    Task<byte[]?> ReadSideAsync(
        DiffLoadContext context,
        string path,
        bool oldSide,
        CancellationToken cancellationToken);
}
