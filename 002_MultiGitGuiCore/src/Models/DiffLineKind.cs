/*
 * Classifies each line of a unified diff, including the no-newline marker and hunk headers.
 */
using System.Collections.Immutable;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Models;

public enum DiffLineKind
{
    Context,
    Added,
    Removed,
    NoNewline,
    HunkHeader
}
