/*
 * Writes crash reports and named diagnostic files, trying the directory given to UseDirectory
 * first and a fixed MultiGitGui crash folder under the system temp path second. A failed write
 * moves on to the next candidate, and if both fail the failure is silently dropped. Report also
 * writes the text to standard error.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
namespace MultiGitGui.App;
internal static class CrashReporter
{
    private static string? _crashDirectory;
    /// <summary>
    /// Nothing is validated here; a null or whitespace value leaves only the temp folder as a
    /// candidate.
    /// </summary>
    public static void UseDirectory(string directory) => _crashDirectory = directory;
    public static void Report(Exception exception)
    {
        var text = new StringBuilder()
            .Append("MultiGitGui crash ")
            .AppendLine(DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
            .AppendLine(exception.ToString())
            .ToString();
        // Standard error receives the report even when both file writes fail.
        Console.Error.WriteLine(text);
        TryWrite(text);
    }
    /// <summary>
    /// Lowest-level diagnostic sink: writes UTF-8 text to the best available local directory.
    /// May be called before the validated app storage directory is configured.
    /// </summary>
    public static void WritePersistentDiagnostic(string fileName, string content)
    {
        foreach (var dir in CandidateDirectories())
        {
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, fileName), content, Encoding.UTF8);
                return;
            }
            catch
            {
            }
        }
    }
    private static void TryWrite(string text)
    {
        foreach (var dir in CandidateDirectories())
        {
            try
            {
                Directory.CreateDirectory(dir);
                // The file name uses UTC time down to the millisecond, so two reports in the same
                // millisecond share a name and the second overwrites the first.
                File.WriteAllText(Path.Combine(dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.log"), text, Encoding.UTF8);
                break;
            }
            catch
            {
            }
        }
    }
    private static IEnumerable<string> CandidateDirectories()
    {
        // A whitespace-only directory is skipped, as if none had been set.
        if (!string.IsNullOrWhiteSpace(_crashDirectory))
        {
            yield return _crashDirectory!;
        }
        yield return Path.Combine(Path.GetTempPath(), "MultiGitGui", "crash");
    }
}
