using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Merge;

/// <summary>
/// Produces a three-way merge between materialized file contents using
/// <c>git merge-file --diff3</c>: the inputs are written into a private scratch directory
/// and nothing else in the repository is touched. Git owns marker placement, which is why
/// this builder never emits <c>&lt;&lt;&lt;&lt;&lt;&lt;&lt;</c> text itself.
/// </summary>
public sealed class MergePlanBuilder {
    private readonly GitCli cli;

    /// <summary>Creates a builder that runs merges through <paramref name="cli"/>.</summary>
    public MergePlanBuilder(GitCli cli) {
        this.cli = cli;
    }

    /// <summary>Runs <c>git merge-file --diff3</c> for one file path.</summary>
    public async Task<MergePlanResult> MergeAsync(string baseText, string oursText, string theirsText,
        CancellationToken cancellationToken) {
        // A fresh GUID-named folder per call keeps concurrent merges from overwriting each other's
        // input files.
        string directory = Path.Combine(Path.GetTempPath(), "mgg-merge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try {
            string basePath = Path.Combine(directory, "base.txt");
            string oursPath = Path.Combine(directory, "ours.txt");
            string theirsPath = Path.Combine(directory, "theirs.txt");
            await File.WriteAllTextAsync(basePath, baseText, RawProcessResult.Utf8, cancellationToken);
            await File.WriteAllTextAsync(oursPath, oursText, RawProcessResult.Utf8, cancellationToken);
            await File.WriteAllTextAsync(theirsPath, theirsText, RawProcessResult.Utf8, cancellationToken);

            // Argument order matters: merge-file takes the current side first, then the ancestor,
            // then the other side, so swapping them would flip the conflict sides.
            GitCommandResult result =
                await cli.RunMergeFileAsync(oursPath, basePath, theirsPath, cancellationToken);
            // A launch failure means no process ran, so the exit code and output carry nothing to
            // check.
            if (!string.IsNullOrEmpty(result.LaunchError)) {
                return MergePlanResult.Failed(result.LaunchError);
            }

            // merge-file returns 0 for no conflicts and the conflict count (1..127) for
            // conflicts; only larger values signal a tool error in the documented output.
            if (result.ExitCode > 127) {
                return MergePlanResult.Failed(result.FailureSummary);
            }
            // The timeout check comes after the exit-code check, so a timed-out run whose exit
            // code is above 127 reports the tool's failure summary instead.
            if (result.TimedOut) {
                return MergePlanResult.Failed("The merge timed out.");
            }

            // Stdout is parsed even when the exit code is between 1 and 127, since conflicts still
            // produce a usable document.
            MergeDocument document = MergeDocumentParser.Parse(result.StandardOutput);
            return MergePlanResult.Ok(document);
        }
        finally {
            // Cleanup runs on every path, including early failures and cancellation during the
            // writes.
            TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// Errors are swallowed so that a locked or already removed folder cannot mask the merge
    /// result.
    /// </summary>
    private static void TryDeleteDirectory(string directory) {
        try {
            if (Directory.Exists(directory)) {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch {
            // Best effort: the scratch directory holds only materialized path contents.
        }
    }
}
