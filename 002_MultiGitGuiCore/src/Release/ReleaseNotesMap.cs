/*
 * Declares an empty static class importing JSON and file-system namespaces.
 */
namespace MultiGitGui.Core.Release;

using MultiGitGui.Core.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Text.Json;

public static class ReleaseNotesMap {
}
