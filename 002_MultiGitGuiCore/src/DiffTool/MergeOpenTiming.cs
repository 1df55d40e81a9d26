using System.Diagnostics;

namespace MultiGitGui.Core.DiffTool;

/// <summary>
/// Marks the stages of opening a merge (in the program and in the diff tool) on the trace output:
/// <see cref="Segment"/> writes a stage's duration when it is disposed, <see cref="Log"/> a single
/// point in time.
/// </summary>
public static class MergeOpenTiming
{
    public static IDisposable Segment(string name) => new Scope(name, Stopwatch.StartNew());

    public static void Log(string name) =>
        Trace.WriteLine($"merge-open {name} at {DateTime.UtcNow:HH:mm:ss.fff} (pid {Environment.ProcessId})");

    private sealed class Scope(string name, Stopwatch watch) : IDisposable
    {
        public void Dispose() =>
            Trace.WriteLine($"merge-open {name} took {watch.ElapsedMilliseconds} ms (pid {Environment.ProcessId})");
    }
}
