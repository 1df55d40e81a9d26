/*
 * Supplies the current UTC time and a cancellable delay.
 */
using System.Runtime.ExceptionServices;

namespace MultiGitGui.Core.Services;

public interface IAppClock
{
    DateTimeOffset UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
