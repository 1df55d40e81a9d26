/*
 * Sorts git work into local reads, local writes and network operations.
 */
namespace MultiGitGui.Core.Services;

public enum GitWorkKind
{
    LocalRead,
    LocalWrite,
    Network
}
