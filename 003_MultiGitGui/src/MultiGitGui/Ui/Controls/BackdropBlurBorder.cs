using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// A continuous-corner border that paints a blurred copy of what lies behind it under its
/// (translucent) background, so the background reads as frosted glass. The blurred source is, in
/// order: a plate a subclass prepared, the plate frozen by <see cref="BeginBackdropFreeze"/>, the
/// installed wallpaper in wallpaper mode, or the window's own rendered scene. Without a Skia surface,
/// or when sampling fails, only the background and border are drawn.
/// </summary>
public class BackdropBlurBorder : ContinuousCornerBorder
{
    public static readonly StyledProperty<double> BlurRadiusProperty =
        AvaloniaProperty.Register<BackdropBlurBorder, double>(nameof(BlurRadius), 20d);

    public static readonly StyledProperty<bool> IsBackdropEnabledProperty =
        AvaloniaProperty.Register<BackdropBlurBorder, bool>(nameof(IsBackdropEnabled), true);

    private readonly FreezeState _freeze = new();

    static BackdropBlurBorder()
    {
        AffectsRender<BackdropBlurBorder>(BlurRadiusProperty, IsBackdropEnabledProperty);
    }

    /// <summary>Blur radius in device-independent pixels.</summary>
    public double BlurRadius
    {
        get => GetValue(BlurRadiusProperty);
        set => SetValue(BlurRadiusProperty, value);
    }

    public bool IsBackdropEnabled
    {
        get => GetValue(IsBackdropEnabledProperty);
        set => SetValue(IsBackdropEnabledProperty, value);
    }

    /// <summary>A ready plate to draw instead of sampling; none unless a subclass has one.</summary>
    internal virtual FrozenBackdropPlate.FrozenBackdropLease? TryAcquirePreparedPlateLease() => null;

    /// <summary>
    /// Samples the backdrop once, on the next render, and keeps drawing that sample until
    /// <see cref="EndBackdropFreeze"/>, so content moving behind the border does not show through.
    /// </summary>
    protected void BeginBackdropFreeze(bool useWallpaperInstead)
    {
        _freeze.Begin(useWallpaperInstead ? BackdropSourceKind.Wallpaper : BackdropSourceKind.Window);
        InvalidateVisual();
    }

    protected void EndBackdropFreeze()
    {
        _freeze.End();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (IsBackdropEnabled && BlurRadius > 0 && size.Width > 0 && size.Height > 0
            && TopLevel.GetTopLevel(this) is { } topLevel)
        {
            var scaling = topLevel.RenderScaling;
            var surface = new PixelSize(
                (int)Math.Ceiling(topLevel.ClientSize.Width * scaling),
                (int)Math.Ceiling(topLevel.ClientSize.Height * scaling));
            context.Custom(new BackdropDrawOperation(
                new Rect(size),
                CornerRadius,
                (float)(BlurRadius * scaling),
                surface,
                TryAcquirePreparedPlateLease(),
                _freeze,
                _freeze.Source ?? BackdropSourceMode.Current));
        }

        base.Render(context);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _freeze.DropPlate();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>The frozen plate, shared between the UI thread and the render thread.</summary>
    private sealed class FreezeState
    {
        private readonly Lock _gate = new();
        private FrozenBackdropPlate? _plate;

        /// <summary>The source being frozen, or null when not frozen.</summary>
        public BackdropSourceKind? Source { get; private set; }

        public void Begin(BackdropSourceKind source)
        {
            using (_gate.EnterScope())
            {
                DropPlateLocked();
                Source = source;
            }
        }

        public void End()
        {
            using (_gate.EnterScope())
            {
                DropPlateLocked();
                Source = null;
            }
        }

        public void DropPlate()
        {
            using (_gate.EnterScope())
            {
                DropPlateLocked();
            }
        }

        public FrozenBackdropPlate.FrozenBackdropLease? TryLease()
        {
            using (_gate.EnterScope())
            {
                return _plate?.AcquireLease();
            }
        }

        /// <summary>Keeps the first plate sampled while frozen; any other is released at once.</summary>
        public void Store(FrozenBackdropPlate plate)
        {
            using (_gate.EnterScope())
            {
                if (Source is not null && _plate is null)
                {
                    _plate = plate;
                    return;
                }
            }

            plate.ReleaseOwner();
        }

        private void DropPlateLocked()
        {
            _plate?.ReleaseOwner();
            _plate = null;
        }
    }

    private sealed class BackdropDrawOperation : ICustomDrawOperation
    {
        private readonly Rect _rect;
        private readonly CornerRadius _radius;
        private readonly float _sigma;
        private readonly PixelSize _surface;
        private readonly FreezeState _freeze;
        private readonly bool _frozen;
        private readonly BackdropSourceKind _source;
        private FrozenBackdropPlate.FrozenBackdropLease? _prepared;

        public BackdropDrawOperation(
            Rect rect,
            CornerRadius radius,
            float sigma,
            PixelSize surface,
            FrozenBackdropPlate.FrozenBackdropLease? prepared,
            FreezeState freeze,
            BackdropSourceKind source)
        {
            _rect = rect;
            _radius = radius;
            _sigma = sigma;
            _surface = surface;
            _prepared = prepared;
            _freeze = freeze;
            _frozen = freeze.Source is not null;
            _source = source;
        }

        public Rect Bounds => _rect;

        public bool HitTest(Point p) => false;

        /// <summary>Never equal, so every render records a fresh sample.</summary>
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Dispose()
        {
            Interlocked.Exchange(ref _prepared, null)?.Dispose();
        }

        public void Render(ImmediateDrawingContext context)
        {
            try
            {
                using var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
                if (lease is null)
                    return;

                var canvas = lease.SkCanvas;
                var device = canvas.TotalMatrix.MapRect(_rect.ToSKRect());
                var crop = new SKRectI(
                    Math.Max(0, (int)MathF.Floor(device.Left)),
                    Math.Max(0, (int)MathF.Floor(device.Top)),
                    Math.Min(_surface.Width, (int)MathF.Ceiling(device.Right)),
                    Math.Min(_surface.Height, (int)MathF.Ceiling(device.Bottom)));
                if (crop.Width <= 0 || crop.Height <= 0)
                    return;

                if (_prepared is { } prepared)
                {
                    Draw(canvas, prepared.Image, prepared.Plate.Crop, crop);
                    return;
                }

                if (_frozen)
                {
                    var held = _freeze.TryLease();
                    if (held is null && Sample(lease, crop) is { } sampled)
                    {
                        _freeze.Store(sampled);
                        held = _freeze.TryLease();
                    }

                    using (held)
                    {
                        if (held is not null)
                            Draw(canvas, held.Image, held.Plate.Crop, crop);
                    }

                    return;
                }

                using var plate = Sample(lease, crop);
                if (plate is not null)
                {
                    using var live = plate.AcquireLease();
                    Draw(canvas, live.Image, plate.Crop, crop);
                }
            }
            catch (Exception exception)
            {
                BackdropSampling.ReportFailure(exception);
            }
        }

        /// <summary>A blurred plate of the crop from the wallpaper or from what is drawn so far.</summary>
        private FrozenBackdropPlate? Sample(ISkiaSharpApiLease lease, SKRectI crop)
        {
            var factor = BackdropBlurScale.ResolveDialogCaptureFactor(_sigma, crop.Width, crop.Height);
            SKImage? blurred = null;
            if (_source == BackdropSourceKind.Wallpaper && WallpaperBackdrop.HasSource)
            {
                blurred = WallpaperBackdrop.RenderBlurred(crop, _surface.Width, _surface.Height, _sigma, factor);
            }
            else if (lease.SkSurface is { } surface)
            {
                // The surface holds the scene painted behind this border so far in this frame.
                using var snapshot = surface.Snapshot(crop);
                if (snapshot is not null)
                {
                    using var pipeline = new BackdropBlurPipeline();
                    blurred = pipeline.Render(surface.Context, snapshot, _sigma, factor);
                }
            }

            return blurred is null ? null : new FrozenBackdropPlate(blurred, crop, blurred.Width, blurred.Height);
        }

        /// <summary>Draws the part of the image under the target crop, clipped to the border's shape.</summary>
        private void Draw(SKCanvas canvas, SKImage image, SKRectI imageCrop, SKRectI target)
        {
            var visible = SKRectI.Intersect(imageCrop, target);
            if (visible.Width <= 0 || visible.Height <= 0 || imageCrop.Width <= 0 || imageCrop.Height <= 0)
                return;

            var scaleX = (float)image.Width / imageCrop.Width;
            var scaleY = (float)image.Height / imageCrop.Height;
            var source = new SKRect(
                (visible.Left - imageCrop.Left) * scaleX,
                (visible.Top - imageCrop.Top) * scaleY,
                (visible.Right - imageCrop.Left) * scaleX,
                (visible.Bottom - imageCrop.Top) * scaleY);

            using var shape = ContinuousCornerGeometry.CreateSkiaPath(_rect.ToSKRect(), _radius);
            using var paint = new SKPaint { IsAntialias = true };
            canvas.Save();
            canvas.ClipPath(shape, SKClipOperation.Intersect, true);
            // The clip stays in place; the image is drawn in surface pixels.
            canvas.ResetMatrix();
            canvas.DrawImage(image, source, SKRect.Create(visible.Left, visible.Top, visible.Width, visible.Height),
                new SKSamplingOptions(SKFilterMode.Linear), paint);
            canvas.Restore();
        }
    }
}
