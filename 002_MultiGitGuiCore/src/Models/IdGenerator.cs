/*
 * Produces new identifiers as 32 hex digits from a random GUID.
 */
namespace MultiGitGui.Core.Models;

public static class IdGenerator
{
    public static string New() => Guid.NewGuid().ToString("n");
}
