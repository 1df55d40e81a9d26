using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// A blurred backdrop image that covers <see cref="Crop"/> (physical pixels of the window surface)
/// at <see cref="Width"/> × <see cref="Height"/>. The owner and every lease hold it; the image is
/// disposed when the owner has let go and the last lease is disposed, so a border still drawing it
/// never sees it freed.
/// </summary>
public sealed class FrozenBackdropPlate : IDisposable
{
    private readonly Lock _gate = new();
    private SKImage? _image;
    private int _holders = 1;
    private bool _ownerReleased;

    public FrozenBackdropPlate(SKImage image, SKRectI crop, int width, int height)
    {
        _image = image;
        Crop = crop;
        Width = width;
        Height = height;
    }

    public SKRectI Crop { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Throws <see cref="ObjectDisposedException"/> once the owner has released the plate.</summary>
    public FrozenBackdropLease AcquireLease()
    {
        using (_gate.EnterScope())
        {
            if (_ownerReleased || _image is null)
                throw new ObjectDisposedException(nameof(FrozenBackdropPlate));

            _holders++;
            return new FrozenBackdropLease(this, _image);
        }
    }

    /// <summary>Drops the owner's hold; calling it again does nothing.</summary>
    public void ReleaseOwner()
    {
        using (_gate.EnterScope())
        {
            if (_ownerReleased)
                return;

            _ownerReleased = true;
            ReleaseHold();
        }
    }

    public void Dispose() => ReleaseOwner();

    private void ReleaseHold()
    {
        if (--_holders > 0)
            return;

        _image?.Dispose();
        _image = null;
    }

    /// <summary>A hold on the plate's image for one use; dispose it when drawing is done.</summary>
    public sealed class FrozenBackdropLease : IDisposable
    {
        private FrozenBackdropPlate? _plate;

        internal FrozenBackdropLease(FrozenBackdropPlate plate, SKImage image)
        {
            _plate = plate;
            Plate = plate;
            Image = image;
        }

        public FrozenBackdropPlate Plate { get; }

        public SKImage Image { get; }

        public void Dispose()
        {
            var plate = Interlocked.Exchange(ref _plate, null);
            if (plate is null)
                return;

            using (plate._gate.EnterScope())
            {
                plate.ReleaseHold();
            }
        }
    }
}
