using System.Collections.Generic;

namespace MultiGitGui.Ui.Controls;

public sealed class DialogGlassBorder : BackdropBlurBorder
{
    /// <summary>
    /// Plates stack so nested dialogs each keep their own backdrop, with the newest on top.
    /// </summary>
    public bool HasPreparedBackdrop => _plates.Count > 0;

    internal void PushPreparedBackdrop(FrozenBackdropPlate plate)
    {
        _plates.Push(plate);
    }

    internal void PopPreparedBackdrop()
    {
        if (_plates.Count == 0)
        {
            return;
        }

        var plate = _plates.Pop();
        // Releases the owner's hold only; the plate itself is not disposed here.
        plate?.ReleaseOwner();
    }

    internal override FrozenBackdropPlate.FrozenBackdropLease? TryAcquirePreparedPlateLease()
    {
        if (_plates.Count == 0)
        {
            return null;
        }

        var plate = _plates.Peek();
        if (plate is null)
        {
            return null;
        }

        try
        {
            // A lease that cannot be acquired yields null, so the border falls back to another
            // source.
            return plate.AcquireLease();
        }
        catch
        {
            return null;
        }
    }

    public void FreezeBackdrop()
    {
        // Prepared dialog plate: the host pushed a captured plate via
        // PushPreparedBackdrop; use it before falling back to any other source.
        if (_plates.Count > 0 && _plates.Peek() is not null)
        {
            BeginBackdropFreeze(useWallpaperInstead: false);
            return;
        }

        // Wallpaper mode: freeze from the wallpaper rather than the scene
        // behind the dialog.
        if (BackdropSourceMode.Current == BackdropSourceKind.Wallpaper)
        {
            BeginBackdropFreeze(useWallpaperInstead: true);
            return;
        }

        BeginBackdropFreeze(useWallpaperInstead: false);
    }

    public void UnfreezeBackdrop()
    {
        EndBackdropFreeze();
    }

    private readonly Stack<FrozenBackdropPlate> _plates = new();
}
