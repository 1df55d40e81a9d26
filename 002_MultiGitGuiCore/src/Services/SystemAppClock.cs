/*
 * Supplies UTC time and delays from the system clock; non-positive delays complete immediately
 * without starting a timer.
 */
namespace MultiGitGui.Core.Services;

public sealed class SystemAppClock : IAppClock
{
    public static SystemAppClock Instance { get; } = new();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);
}
