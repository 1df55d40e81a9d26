/*
 * Snapshots a cropped region of the render surface during a render pass, blurs it, and hands the
 * result back as a FrozenBackdropPlate through a task. CaptureAsync stores at most one pending
 * request under _gate, links caller cancellation and timeout, and requests a redraw. Render
 * submits one custom draw operation per request. When the renderer executes that operation, it
 * leases the Skia surface, snapshots the crop and runs BackdropBlurPipeline. Success, failure,
 * timeout, cancellation and closing all end in CompleteRequest, where only the first caller that
 * still finds the request pending completes the task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MultiGitGui.Ui.Controls;

/// <summary>
/// Host-level snapshot bridge. A new task/linked CTS is owned by every
/// request and released on completion.
/// </summary>
internal sealed class DialogBackdropCapture : Control
{
    /// <summary>
    /// Guards _pending and _closed; completions and disposal happen outside it.
    /// </summary>
    private readonly Lock _gate = new();
    private CaptureRequest? _pending;
    private bool _closed;

    private int _scheduledOperationCount;
    /// <summary>
    /// Static 0/1 flag shared by all instances.
    /// </summary>
    private static int _failureLogged;

    static DialogBackdropCapture()
    {
        AffectsRender<DialogBackdropCapture>(BoundsProperty);
    }

    public DialogBackdropCapture()
    {
        IsHitTestVisible = false;
        Opacity = 1;
    }

    public bool IsCapturePending
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _pending is not null;
            }
        }
    }

    internal int ScheduledOperationCountForTests => _scheduledOperationCount;

    public Task<FrozenBackdropPlate?> CaptureAsync(
        SKRectI crop,
        float deviceSigma,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // An empty crop returns null without touching any state.
        if (crop.Width <= 0 || crop.Height <= 0)
        {
            return Task.FromResult<FrozenBackdropPlate?>(null);
        }

        CaptureRequest request;
        CancellationTokenSource linkedCts;

        using (_gate.EnterScope())
        {
            if (_closed)
            {
                return Task.FromResult<FrozenBackdropPlate?>(null);
            }

            // A second request while one is outstanding gets null instead of being queued.
            if (_pending is not null)
            {
                return Task.FromResult<FrozenBackdropPlate?>(null);
            }

            // Either the caller's token or the timeout cancels; a zero or negative timeout sets no
            // timer.
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout > TimeSpan.Zero)
            {
                linkedCts.CancelAfter(timeout);
            }

            request = new CaptureRequest
            {
                Cts = linkedCts,
                Sigma = deviceSigma,
                Crop = crop,
                OperationScheduled = false
            };
            _pending = request;
        }

        // An already-cancelled caller token completes at once with null and requests no redraw.
        if (linkedCts.Token.IsCancellationRequested)
        {
            CompleteRequest(request, null, isTimeoutOrCancel: true);
            return request.Tcs.Task;
        }

        // The callback runs on whichever thread cancels, timer included; CompleteRequest makes it
        // a no-op if the capture already finished.
        request.Registration = linkedCts.Token.Register(() =>
        {
            CompleteRequest(request, null, isTimeoutOrCancel: true);
        });

        // Posted to the UI thread because CaptureAsync may run elsewhere; only Render picks up
        // pending requests.
        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
        return request.Tcs.Task;
    }

    public void CancelPending()
    {
        CaptureRequest? pending;
        using (_gate.EnterScope())
        {
            pending = _pending;
        }

        if (pending is not null)
        {
            CompleteRequest(pending, null, isTimeoutOrCancel: false);
        }
    }

    public void NotifyClosed()
    {
        CaptureRequest? pending;
        using (_gate.EnterScope())
        {
#pragma warning disable IDE0059
            // Set in the same locked section that reads _pending, so no request can start after
            // closing; nothing shown clears it.
            _closed = true;
#pragma warning restore IDE0059
            pending = _pending;
        }

        if (pending is not null)
        {
            CompleteRequest(pending, null, isTimeoutOrCancel: false);
        }
    }

    internal void CompleteStaleForTests(FrozenBackdropPlate plate)
    {
        // Never stored in _pending, so CompleteRequest takes the stale branch and disposes the
        // plate.
        var request = new CaptureRequest
        {
            Cts = new CancellationTokenSource(),
            Sigma = 0f,
            Crop = default,
            OperationScheduled = true
        };

        CompleteRequest(request, plate, isTimeoutOrCancel: false);
    }

    public override void Render(DrawingContext context)
    {
        CaptureRequest? request;

        using (_gate.EnterScope())
        {
            request = _pending;
            // OperationScheduled keeps later frames from submitting duplicate operations while one
            // is outstanding.
            if (request is null || request.OperationScheduled)
            {
                return;
            }

            request.OperationScheduled = true;
        }

        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            CompleteRequest(request, null, isTimeoutOrCancel: false);
            return;
        }

        _scheduledOperationCount++;
        // The capture happens when the renderer executes this operation, not here.
        context.Custom(new CaptureDrawOperation(request, this));
    }

    /// <summary>
    /// The reference check inside the lock picks a single winner: it takes the task, source and
    /// registration and clears _pending. A later caller, such as a blur that finishes after the
    /// timeout fired, has its plate released and disposed because no one will receive it.
    /// </summary>
    private void CompleteRequest(
        CaptureRequest request,
        FrozenBackdropPlate? plate,
        bool isTimeoutOrCancel)
    {
        TaskCompletionSource<FrozenBackdropPlate?>? tcs = null;
        CancellationTokenSource? cts = null;
        CancellationTokenRegistration registration = default;
        bool completedPending = false;

        using (_gate.EnterScope())
        {
            if (ReferenceEquals(_pending, request))
            {
                tcs = request.Tcs;
                cts = request.Cts;
                registration = request.Registration;
                _pending = null;
                completedPending = true;
            }
        }

        if (completedPending)
        {
            if (plate is null && isTimeoutOrCancel)
            {
                LogFailureOnce("Dialog backdrop capture timed out or was cancelled.");
            }
            else if (plate is null)
            {
                LogFailureOnce("Dialog backdrop capture failed.");
            }

            // The task runs continuations asynchronously, so awaiting code does not resume inline
            // on the render or cancellation thread.
            tcs?.TrySetResult(plate);
            // Deferred so the completing thread, possibly inside the cancellation callback, never
            // waits on registration teardown.
            DeferDispose(registration, cts);
            return;
        }

        if (plate is not null)
        {
            try
            {
                plate.ReleaseOwner();
            }
            catch
            {
                // Ignore
            }

            try
            {
                plate.Dispose();
            }
            catch
            {
                // Ignore
            }
        }

        DeferDispose(request.Registration, request.Cts);
    }

    private void FailRequest(CaptureRequest request)
    {
        CompleteRequest(request, null, isTimeoutOrCancel: false);
    }

    private static void DeferDispose(CancellationTokenRegistration registration, CancellationTokenSource? cts)
    {
        ThreadPool.QueueUserWorkItem(state =>
        {
            // The tuple is passed as state, so the work item captures no closure.
            var (reg, source) = ((CancellationTokenRegistration, CancellationTokenSource?))state!;
            try
            {
                reg.Dispose();
            }
            catch
            {
                 // Ignore
            }

            try
            {
                source?.Dispose();
            }
            catch
            {
                // Ignore
            }
        }, (registration, cts));
    }

    private static void LogFailureOnce(string message)
    {
        // Exchange returns the previous value, so only the first caller since start or the last
        // reset sees 0.
        if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
        {
            try
            {
                // Ignore dialog backdrop capture failures
            }
            catch { }
        }
    }

    internal static void ResetFailureLogForTests()
    {
        Interlocked.Exchange(ref _failureLogged, 0);
    }

    private sealed class CaptureRequest
    {
        public TaskCompletionSource<FrozenBackdropPlate?> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public required CancellationTokenSource Cts { get; set; }
        public CancellationTokenRegistration Registration;
        public required float Sigma;
        public required SKRectI Crop;
        public bool OperationScheduled;
    }

    private sealed class CaptureDrawOperation : ICustomDrawOperation
    {
        private readonly CaptureRequest _request;
        private readonly DialogBackdropCapture _owner;
        /// <summary>
        /// Makes Dispose a no-op once Render has reported; if the operation is disposed without
        /// rendering, Dispose fails the request so the task does not wait for its timeout.
        /// </summary>
        private bool _completed;

        public CaptureDrawOperation(CaptureRequest request, DialogBackdropCapture owner)
        {
            _request = request;
            _owner = owner;
            Bounds = new Rect(owner.Bounds.Size);
        }

        public Rect Bounds { get; }

        public bool Equals(ICustomDrawOperation? other) => false;

        public bool HitTest(Point p) => false;

        public void Dispose()
        {
            if (!_completed)
            {
                _completed = true;
                _owner.FailRequest(_request);
            }
        }

        public void Render(ImmediateDrawingContext context)
        {
            try
            {
#pragma warning disable AVA1707
                // The lease gives direct Skia access; a null feature or lease fails the request.
                var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
#pragma warning restore AVA1707
                if (lease is null)
                {
                    _completed = true;
                    _owner.FailRequest(_request);
                    return;
                }

                using (lease)
                {
                    var skiaSurface = lease.SkSurface;
                    var canvas = lease.SkCanvas;

                    if (skiaSurface is null || canvas is null)
                    {
                        _completed = true;
                        _owner.FailRequest(_request);
                        return;
                    }

                    var crop = _request.Crop;
                    if (crop.Width <= 0 || crop.Height <= 0)
                    {
                        _completed = true;
                        _owner.FailRequest(_request);
                        return;
                    }

                    // Zero or negative sigma is raised to 0.01 before choosing the factor and
                    // blurring.
                    float sigma = MathF.Max(0.01f, _request.Sigma);
                    int factor = BackdropBlurScale.ResolveDialogCaptureFactor(sigma, crop.Width, crop.Height);

                    SKImage? sourceImage = null;
                    SKImage? ownedResult = null;

                    try
                    {
                        // Copies the crop from the surface as drawn up to this operation.
                        sourceImage = skiaSurface.Snapshot(crop);
                        if (sourceImage is null)
                        {
                            _completed = true;
                            _owner.FailRequest(_request);
                            return;
                        }

                        using var pipeline = new BackdropBlurPipeline();
                        ownedResult = pipeline.Render(skiaSurface.Context, sourceImage, sigma, factor);

                        if (ownedResult is null)
                        {
                            _completed = true;
                            _owner.FailRequest(_request);
                            return;
                        }

                        var plate = new FrozenBackdropPlate(ownedResult, crop, ownedResult.Width, ownedResult.Height);
                        // Cleared so the finally block does not dispose the image the plate now
                        // owns.
                        ownedResult = null; // Plate takes ownership
                        _completed = true;
                        // If timeout or cancellation already won, this call disposes the plate.
                        _owner.CompleteRequest(_request, plate, isTimeoutOrCancel: false);
                    }
                    catch
                    {
                        ownedResult?.Dispose();
                        _completed = true;
                        _owner.FailRequest(_request);
                    }
                    finally
                    {
                        sourceImage?.Dispose();
                        ownedResult?.Dispose();
                    }
                }
            }
            catch
            {
                // Covers failures while acquiring or disposing the lease.
                _completed = true;
                _owner.FailRequest(_request);
            }
        }
    }
}
