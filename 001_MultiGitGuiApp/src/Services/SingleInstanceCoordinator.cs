using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace MultiGitGui.App.Services;

/// <summary>
/// Co-operative single-instance handling: the first process creates a named mutex and listens on
/// a per-user named pipe; later launches notice the mutex exists, ask the running process to
/// activate, and exit without showing a window.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    /// <summary>
    /// The message a later launch writes to the primary instance's pipe, sent as ASCII bytes.
    /// </summary>
    internal const string ActivationMessage = "activate";

    /// <summary>
    /// Built once, and used both to send the message and to size and compare the listener's read.
    /// </summary>
    private static readonly byte[] ActivationPayload = Encoding.ASCII.GetBytes(ActivationMessage);

    private readonly string _mutexName;
    private readonly string _pipeName;
    private readonly ManualResetEventSlim _listenerReady = new(false);

    private Mutex? _mutex;
    private CancellationTokenSource? _listenerCancellation;
    private Task? _listenerTask;

    public SingleInstanceCoordinator()
        : this(DefaultName())
    {
    }

    internal SingleInstanceCoordinator(string name)
    {
        // Hashing turns the user name and session id into hex digits that fit in object names.
        // Only the first 16 of the 64 hex characters (64 bits) are used.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
        // The Local\ prefix keeps the mutex in the session namespace.
        _mutexName = $@"Local\MultiGitGui-{hash[..16]}-single-instance";
        _pipeName = $"MultiGitGui-{hash[..16]}-activate";
    }

    public bool IsPrimaryInstance { get; private set; }

    public event EventHandler? ActivationRequested;

    internal bool IsListenerReady => _listenerReady.IsSet;

    /// <summary>
    /// Blocks until the primary instance's listener has finished standing up, or
    /// <paramref name="timeout"/> elapses. Returns true once the listener is ready.
    /// </summary>
    internal bool WaitForListenerReady(TimeSpan timeout) => _listenerReady.Wait(timeout);

    public bool TryAcquire()
    {
        // Calling again after a successful acquire is a no-op.
        if (IsPrimaryInstance)
        {
            return true;
        }

        Mutex? mutex = null;
        bool createdNew = false;

        // initiallyOwned gives ownership to the calling thread. ReleaseMutex in Dispose succeeds
        // only on that thread.
        mutex = new Mutex(initiallyOwned: true, _mutexName, out createdNew);
        if (!createdNew)
        {
            // Another process already owns the name, so only this handle is closed.
            mutex?.Dispose();
            return false;
        }

        _mutex = mutex;
        IsPrimaryInstance = true;
        // The listener starts only after the mutex is owned.
        StartListening();
        return true;
    }

    /// <summary>
    /// How many connect attempts a launch makes before giving up, and the pause between them. The
    /// listener serves one client at a time, so two launches back to back can race it and a first
    /// attempt is not guaranteed to land.
    /// </summary>
    private const int ActivationAttempts = 8;
    private const int ActivationRetryDelayMilliseconds = 200;

    public bool NotifyPrimaryToActivate()
    {
        // In the worst case this blocks the caller for 8 × 500 ms of connect timeouts plus 7 × 200
        // ms of pauses, about 5.4 s.
        for (int attempt = 1; attempt <= ActivationAttempts; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", _pipeName, PipeDirection.Out, PipeOptions.None);
                // Fail fast rather than hang if the primary process is wedged or busy.
                client.Connect(timeout: 500);
                client.Write(ActivationPayload);
                client.Flush();
                return true;
            }
            catch (TimeoutException)
            {
                // Busy or unresponsive this attempt; fall through to wait and retry.
            }
            catch (IOException)
            {
                // The pipe server was torn down mid-connect; retry.
            }

            if (attempt < ActivationAttempts)
            {
                Thread.Sleep(ActivationRetryDelayMilliseconds);
            }
        }

        return false;
    }

    private void StartListening()
    {
        _listenerCancellation = new CancellationTokenSource();
        // LongRunning requests a dedicated thread instead of a pool thread.
        _listenerTask = Task.Factory.StartNew(
            () => ListenAsync(_listenerCancellation.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private async Task ListenAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // No explicit PipeSecurity: the pipe keeps the default access control.
                server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Only set after creation so a launch that probes never finds a half-built listener.
                _listenerReady.Set();

                await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);

                // A bare connect is not a signal worth acting on; only the exact payload is.
                byte[] buffer = new byte[ActivationPayload.Length];
                // The payload is read in a single call. A payload split across reads fails the
                // length check and is ignored.
                int read = await server.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false);
                if (read == ActivationPayload.Length && buffer.AsSpan().SequenceEqual(ActivationPayload))
                {
                    EventHandler? handler = ActivationRequested;
                    // Because of ConfigureAwait(false) this is raised off the UI thread.
                    handler?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // Disposed under us; exit the loop gracefully.
                break;
            }
            catch (IOException)
            {
                // Client vanished mid-handshake; retry on a fresh pipe.
                continue;
            }
            finally
            {
                // Every connection gets a fresh server instance, whatever the outcome.
                server?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        if (_listenerCancellation is not null)
        {
            _listenerCancellation.Cancel();
            try
            {
                // The wait is bounded, so a listener that does not stop cannot hang shutdown.
                _listenerTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Listener observed cancellation or disposal — both are expected here.
            }
            _listenerCancellation.Dispose();
            _listenerCancellation = null;
            _listenerTask = null;
        }

        if (_mutex is not null)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // The calling thread does not own the mutex.
            }

            _mutex.Dispose();
            _mutex = null;
        }

        IsPrimaryInstance = false;
        _listenerReady.Dispose();
    }

    private static string DefaultName()
        => $"MultiGitGui-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";
}
