/*
 * Pairs a severity with a message; Info, Warning and Error fix the severity so callers pass only
 * the text.
 */
namespace MultiGitGui.Core.Storage;

public sealed record StorageDiagnostic(StorageDiagnosticSeverity Severity, string Message)
{
    public static StorageDiagnostic Info(string message) => new(StorageDiagnosticSeverity.Information, message);

    public static StorageDiagnostic Warning(string message) => new(StorageDiagnosticSeverity.Warning, message);

    public static StorageDiagnostic Error(string message) => new(StorageDiagnosticSeverity.Error, message);
}
