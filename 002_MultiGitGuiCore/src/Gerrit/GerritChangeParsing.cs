/*
 * Declares an empty internal static class that imports System.Text.Json.
 */
namespace MultiGitGui.Core.Gerrit;

using System.Text.Json;

internal static class GerritChangeParsing {
}
