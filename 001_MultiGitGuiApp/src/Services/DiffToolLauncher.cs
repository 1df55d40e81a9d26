/*
 * Finds a separate diff and merge viewer executable and starts it as a child process for file
 * diffs, three-way merges, whole-repository diffs and single-path viewing. For file diffs and
 * merges, each launch gets its own session directory under the system temp folder. Revision or
 * index-stage content is written there, the viewer's argument list is built, and the process is
 * started without the shell. A background wait then deletes the session directory once the viewer
 * exits and runs the caller's onExit callback, preferring the Avalonia UI thread. Launch methods
 * return null on success, or a localized message for the failure types they catch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Threading;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Storage;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Services;

/// <summary>
/// Production <see cref="IDiffToolLauncher"/> that shells out to the
/// sibling <c>MultiGitGuiDiff</c> executable. The diff surface is a
/// separate process.
///
/// Resolution order:
/// 1. <see cref="ExecutableOverride"/> (test-only hook)
/// 2. <c>AppContext.BaseDirectory</c>/<c>MultiGitGuiDiff[.exe]</c>
/// 3. Every directory in the <c>PATH</c> environment variable
/// 4. The OS-specific PATH probe (<c>where.exe</c> / <c>which</c>)
/// </summary>
public sealed class DiffToolLauncher : IDiffToolLauncher
{
    /// <summary>
    /// Used only by WriteSideAsync to read blob bytes for sides that name a revision.
    /// </summary>
    private IGitHistoryService history;

    private ILocalizationService localization;

    /// <summary>
    /// Reads the base, ours and theirs index stages when a merge is opened.
    /// </summary>
    private IGitQueryService queries;

    /// <summary>
    /// Its executable path is handed to the viewer through --git, but only while IsUsable is true.
    /// </summary>
    private IGitEnvironment gitEnvironment;

    /// <summary>
    /// Optional; when null, or when its DataRoot is blank, no --data-dir argument is appended to
    /// any launch.
    /// </summary>
    private IStoragePathProvider? storagePathProvider;

    /// <summary>
    /// Base name without an extension. GetExecutableFileName adds ".exe" on Windows, while the
    /// where.exe probe passes this bare name.
    /// </summary>
    private const string ExecutableName = "MultiGitGuiDiff";
    /// <summary>
    /// Called only under OperatingSystem.IsWindows(), and always inside a try/catch so a refused
    /// call never fails a launch.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public DiffToolLauncher(
        IGitHistoryService history,
        ILocalizationService localization,
        IGitQueryService queries,
        IGitEnvironment gitEnvironment,
        IStoragePathProvider? paths = null)
    {
        this.history = history;
        this.localization = localization;
        this.queries = queries;
        this.gitEnvironment = gitEnvironment;
        this.storagePathProvider = paths;
    }

    /// <summary>
    /// When non-empty, ResolveExecutable uses only this path and returns null if that file is
    /// missing, skipping every other probe. The property is static, so it affects all instances.
    /// </summary>
    internal static string? ExecutableOverride { get; set; }

    /// <summary>
    /// For example, true gives "MultiGitGuiDiff.exe" and false gives "MultiGitGuiDiff".
    /// </summary>
    internal static string GetExecutableFileName(bool isWindows)
    {
        if (!isWindows)
        {
            return ExecutableName;
        }

        return ExecutableName + ".exe";
    }

    /// <summary>
    /// Returns the first PATH entry, in PATH order, that contains exeName. For example, with
    /// "/opt/x:/usr/bin" on Unix it checks /opt/x/MultiGitGuiDiff and then
    /// /usr/bin/MultiGitGuiDiff.
    /// </summary>
    internal static string? FindOnPath(string exeName, string? pathEnv)
    {
        if (string.IsNullOrEmpty(pathEnv))
        {
            return null;
        }

        // Path.PathSeparator is ';' on Windows and ':' on Unix. Blank entries produced by doubled
        // separators are skipped below.
        foreach (string directory in pathEnv.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            // Surrounding whitespace and double quotes are removed, so a quoted Windows entry
            // still combines into a usable path.
            string trimmed = directory.Trim().Trim('"');
            string candidate;
            // A malformed entry that makes Path.Combine throw is skipped instead of ending the
            // whole search.
            try
            {
                candidate = Path.Combine(trimmed, exeName);
            }
            catch
            {
                continue;
            }

            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Positional paths come first, then the labels. For example, ("a", "b", "L", "R") gives: a b
    /// --left-label L --right-label R.
    /// </summary>
    internal static IReadOnlyList<string> BuildArguments(
        string leftPath,
        string rightPath,
        string leftLabel,
        string rightLabel)
    {
        return [leftPath, rightPath, "--left-label", leftLabel, "--right-label", rightLabel];
    }

    /// <summary>
    /// Adds --title-path and its value after the six base arguments.
    /// </summary>
    internal static IReadOnlyList<string> BuildArguments(
        string leftPath,
        string rightPath,
        string leftLabel,
        string rightLabel,
        string titlePath)
    {
        IReadOnlyList<string> baseArguments = BuildArguments(leftPath, rightPath, leftLabel, rightLabel);
        return [.. baseArguments, "--title-path", titlePath];
    }

    /// <summary>
    /// Builds the full file-diff command line in this order: the two paths, the labels,
    /// --title-path, an optional --readonly, then an optional --git pair.
    /// </summary>
    internal static IReadOnlyList<string> BuildArguments(
        string leftPath,
        string rightPath,
        string leftLabel,
        string rightLabel,
        string repositoryPath,
        string rightRelativePath,
        string? gitExecutablePath = null,
        bool readOnly = false)
    {
        // Resolve the title-path against the repository so the diff tool's
        // window title shows the on-disk path the human would expect.
        string titlePath = Path.Combine(repositoryPath, rightRelativePath);
        // When normalization throws one of the listed exceptions, the title falls back to the
        // plain combined path and the launch goes on.
        string normalizedTitlePath;
        try
        {
            normalizedTitlePath = Path.GetFullPath(titlePath);
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is PathTooLongException ||
            ex is IOException ||
            ex is UnauthorizedAccessException)
        {
            normalizedTitlePath = titlePath;
        }

        // The result is copied into a List because the overloads it calls return read-only lists,
        // and flags are appended after this point.
        List<string> arguments = new(BuildArguments(leftPath, rightPath, leftLabel, rightLabel, normalizedTitlePath));
        // Hand the read-only flag to the diff viewer (separate process).
        if (readOnly)
        {
            arguments.Add("--readonly");
        }

        // Hand the app's resolved Git executable to the diff viewer (a separate
        // process).
        AppendGitExecutable(arguments, gitExecutablePath);

        return arguments;
    }

    /// <summary>
    /// A null or whitespace path omits both tokens, so --git never appears without a value.
    /// </summary>
    private static void AppendGitExecutable(List<string> arguments, string? gitExecutablePath)
    {
        if (!string.IsNullOrWhiteSpace(gitExecutablePath))
        {
            arguments.Add("--git");
            arguments.Add(gitExecutablePath);
        }
    }

    // Packs a real merge into the --merge arguments of the viewer.
    internal static IReadOnlyList<string> BuildMergeArguments(
        string basePath,
        string oursPath,
        string theirsPath,
        string resultPath,
        string? gitExecutablePath = null)
    {
        // --merge is followed by four positional paths: base, ours, theirs, result. The result
        // path is also passed as the title path.
        List<string> arguments = new()
        {
            "--merge",
            basePath,
            oursPath,
            theirsPath,
            resultPath,
            "--stage-on-resolve",
            "--title-path",
            resultPath
        };

        // Give the viewer the repo's Git executable so "resolve and stage"
        // can run git.
        AppendGitExecutable(arguments, gitExecutablePath);

        return arguments;
    }

    /// <summary>
    /// Returns null once the viewer has started. It returns a localized message when the tool is
    /// missing, a side cannot be written, or the start fails. In each failure case after the
    /// session directory exists, that directory is deleted first.
    /// </summary>
    public async Task<string?> LaunchFileDiffAsync(
        string repositoryPath,
        string? leftRevision,
        string? rightRevision,
        string leftRelativePath,
        string rightRelativePath,
        string leftLabel,
        string rightLabel,
        Func<Task>? onExit,
        CancellationToken cancellationToken)
    {
        // Resolved before anything touches disk, so a missing tool leaves no temp directory
        // behind.
        string? executable = ResolveExecutable();
        if (executable is null)
        {
            return this.localization.Get("DiffToolLaunchMissing");
        }

        // The GUID in "N" format is 32 hex digits, which gives every launch its own directory
        // under mgg-difftool.
        string sessionDirectory = Path.Combine(
            Path.GetTempPath(),
            "mgg-difftool",
            Guid.NewGuid().ToString("N"));
        // This call is outside the try below, so a failure to create the directory surfaces as an
        // exception, not as a returned message.
        Directory.CreateDirectory(sessionDirectory);

        string leftPath;
        string rightPath;
        try
        {
            // The sides are written one after the other. Revision sides are named "old" or "new"
            // plus the file's extension, so the two files never collide.
            leftPath = await WriteSideAsync(
                this.history,
                repositoryPath,
                leftRevision,
                leftRelativePath,
                sessionDirectory,
                isOldSide: true,
                cancellationToken);
            rightPath = await WriteSideAsync(
                this.history,
                repositoryPath,
                rightRevision,
                rightRelativePath,
                sessionDirectory,
                isOldSide: false,
                cancellationToken);
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is ArgumentException)
        {
            // CleanupNowAsync contains no await, so the deletion finishes before this method
            // returns the message.
            _ = CleanupNowAsync(sessionDirectory);
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }

        // Let pending UI work settle *before* the external process spawns.
        if (Application.Current is not null || Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(
                    () => { },
                    DispatcherPriority.Background);
            }
            catch
            {
                // Best effort - if the dispatcher is unavailable we still
                // spawn the tool, just without the breathing-room guarantee.
            }
        }

        // With UseShellExecute false, every ArgumentList entry reaches the child as its own
        // argument and is quoted by the runtime, so paths containing spaces survive intact.
        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            UseShellExecute = false
        };

        // Resolve the app's Git executable for the viewer; omitted when not usable.
        string? gitExe = this.gitEnvironment.Executable.IsUsable
            ? this.gitEnvironment.Executable.Path
            : null;

        // A history revision is immutable (a commit hash or `:0` index content),
        // so the right side of that diff is read-only. A working-tree diff
        // (rightRevision == null) stays editable.
        foreach (string argument in BuildArguments(
                     leftPath,
                     rightPath,
                     leftLabel,
                     rightLabel,
                     repositoryPath,
                     rightRelativePath,
                     gitExe,
                     readOnly: rightRevision is not null))
        {
            // Copied entry by entry because ProcessStartInfo.ArgumentList is read-only and can
            // only be added to.
            startInfo.ArgumentList.Add(argument);
        }

        // --data-dir always comes last, after any --readonly and --git.
        AppendDataDirectory(startInfo.ArgumentList, this.storagePathProvider?.Layout.DataRoot);

        try
        {
            // A null process is treated as a failed launch, and the session directory is deleted.
            Process? process = Process.Start(startInfo);
            if (process is null)
            {
                _ = CleanupNowAsync(sessionDirectory);
                return this.localization.Get("DiffToolLaunchFailed");
            }

            // Lets the process raise its Exited event when it exits.
            process.EnableRaisingEvents = true;
            // Id > 0 guards the foreground call against a process with no usable id.
            if (OperatingSystem.IsWindows() && process.Id > 0)
            {
                try
                {
                    // The launching process may hold the foreground; let the
                    // tool's window come to the front.
                    AllowSetForegroundWindow(process.Id);
                }
                catch
                {
                    // Older Windows shells or restricted callers may refuse.
                }
            }

            // Fire and forget; WaitForToolExitAsync swallows its own failures.
            WaitForToolExitAsync(process, sessionDirectory, onExit);
            // From here on the background wait owns the session directory and the Process object:
            // it deletes the one and disposes the other.
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            _ = CleanupNowAsync(sessionDirectory);
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }
    }

    /// <summary>
    /// Starts the viewer with --repo and the repository path. No temp files, exit wait or callback
    /// are involved. The using disposes only this app's Process handle; it does not stop the child
    /// process.
    /// </summary>
    public string? LaunchRepoDiff(string repositoryPath)
    {
        string? executable = ResolveExecutable();
        if (executable is null)
        {
            return this.localization.Get("DiffToolLaunchMissing");
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            UseShellExecute = false
        };

        startInfo.ArgumentList.Add("--repo");
        startInfo.ArgumentList.Add(repositoryPath);
        AppendDataDirectory(startInfo.ArgumentList, this.storagePathProvider?.Layout.DataRoot);

        try
        {
            using Process? process = Process.Start(startInfo);
            return process is null
                ? this.localization.Get("DiffToolLaunchFailed")
                : null;
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }
    }

    /// <summary>
    /// The given path is the only positional argument and may be followed by --data-dir. Like
    /// LaunchRepoDiff, this returns without waiting for the viewer.
    /// </summary>
    public string? LaunchViewer(string path)
    {
        string? executable = ResolveExecutable();
        if (executable is null)
        {
            return this.localization.Get("DiffToolLaunchMissing");
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            UseShellExecute = false
        };

        // Positional path argument.
        startInfo.ArgumentList.Add(path);
        AppendDataDirectory(startInfo.ArgumentList, this.storagePathProvider?.Layout.DataRoot);

        try
        {
            using Process? process = Process.Start(startInfo);
            return process is null
                ? this.localization.Get("DiffToolLaunchFailed")
                : null;
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }
    }

    /// <summary>
    /// Mirrors LaunchFileDiffAsync. The three sides come from the index conflict stages, and the
    /// result is the live working-tree file. The using timing segment stays open across every await
    /// until the method returns.
    /// </summary>
    public async Task<string?> LaunchMergeAsync(
        string repositoryPath,
        string relativePath,
        Func<Task>? onExit,
        CancellationToken cancellationToken)
    {
        using IDisposable? launchTiming = MergeOpenTiming.Segment("shell-launch-merge");
        string? executable = ResolveExecutable();
        if (executable is null)
        {
            return this.localization.Get("DiffToolLaunchMissing");
        }

        string sessionDirectory = Path.Combine(
            Path.GetTempPath(),
            "mgg-difftool",
            Guid.NewGuid().ToString("N"));
        // Created outside the try, just as in LaunchFileDiffAsync, so a failure here throws rather
        // than returning a message.
        Directory.CreateDirectory(sessionDirectory);

        string basePath;
        string oursPath;
        string theirsPath;
        string resultPath;
        try
        {
            // This nested segment times only the stage reads and temp writes.
            using (MergeOpenTiming.Segment("shell-git-show-index-stages"))
            {
                (basePath, oursPath, theirsPath) = await WriteMergeSidesAsync(
                    this.queries,
                    repositoryPath,
                    relativePath,
                    sessionDirectory,
                    cancellationToken);
            }

            // Points into the repository, not the session directory, so cleanup never deletes the
            // merge result.
            resultPath = ResolveWorkingTreePath(repositoryPath, relativePath);
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is ArgumentException)
        {
            _ = CleanupNowAsync(sessionDirectory);
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }

        // Mirror LaunchFileDiffAsync: let pending UI work settle before
        // the external process spawns.
        if (Application.Current is not null || Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(
                    () => { },
                    DispatcherPriority.Background);
            }
            catch
            {
                // Best effort.
            }
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            UseShellExecute = false
        };

        // Hand the app's Git executable to the three-way viewer so
        // "resolve and stage" can run git.
        string? gitExe = this.gitEnvironment.Executable.IsUsable
            ? this.gitEnvironment.Executable.Path
            : null;

        foreach (string argument in BuildMergeArguments(basePath, oursPath, theirsPath, resultPath, gitExe))
        {
            startInfo.ArgumentList.Add(argument);
        }

        AppendDataDirectory(startInfo.ArgumentList, this.storagePathProvider?.Layout.DataRoot);

        try
        {
            // Logged just before the start attempt, so it appears even when the start then throws.
            MergeOpenTiming.Log("shell-process-start");
            Process? process = Process.Start(startInfo);
            if (process is null)
            {
                _ = CleanupNowAsync(sessionDirectory);
                return this.localization.Get("DiffToolLaunchFailed");
            }

            // Set before handing the process to the background wait.
            process.EnableRaisingEvents = true;
            if (OperatingSystem.IsWindows() && process.Id > 0)
            {
                try
                {
                    AllowSetForegroundWindow(process.Id);
                }
                catch
                {
                    // Older Windows shells or restricted callers may refuse.
                }
            }

            WaitForToolExitAsync(process, sessionDirectory, onExit); // fire and forget
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            _ = CleanupNowAsync(sessionDirectory);
            return this.localization.Format("DiffToolLaunchFailedWith", ex.Message);
        }
    }

    /// <summary>
    /// For example, "/repo" and "src/a.txt" give "/repo/src/a.txt". As Path.Combine does, a rooted
    /// relativePath replaces repositoryPath.
    /// </summary>
    internal static string ResolveWorkingTreePath(string repositoryPath, string relativePath)
    {
        string combined = Path.Combine(repositoryPath, relativePath);
        try
        {
            return Path.GetFullPath(combined);
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is PathTooLongException ||
            ex is IOException ||
            ex is UnauthorizedAccessException)
        {
            return combined;
        }
    }

    /// <summary>
    /// Starts all three stage reads before awaiting any, so they run concurrently. The three temp
    /// files are then written one at a time. A null stage becomes an empty file, so the viewer
    /// always gets three paths.
    /// </summary>
    internal static async Task<(string BasePath, string OursPath, string TheirsPath)> WriteMergeSidesAsync(
        IGitQueryService queryService,
        string repositoryPath,
        string relativePath,
        string sessionDirectory,
        CancellationToken cancellationToken)
    {
        Task<byte[]?> baseBytesTask = queryService.ReadIndexStageAsync(
            repositoryPath,
            relativePath,
            IndexStage.Base,
            cancellationToken);
        Task<byte[]?> oursBytesTask = queryService.ReadIndexStageAsync(
            repositoryPath,
            relativePath,
            IndexStage.Ours,
            cancellationToken);
        Task<byte[]?> theirsBytesTask = queryService.ReadIndexStageAsync(
            repositoryPath,
            relativePath,
            IndexStage.Theirs,
            cancellationToken);

        // If any read faults, WhenAll throws here, before any stage file is written.
        await Task.WhenAll(baseBytesTask, oursBytesTask, theirsBytesTask);

        string basePath = await WriteTempBytesAsync(
            sessionDirectory,
            "base",
            await baseBytesTask,
            cancellationToken);
        string oursPath = await WriteTempBytesAsync(
            sessionDirectory,
            "ours",
            await oursBytesTask,
            cancellationToken);
        string theirsPath = await WriteTempBytesAsync(
            sessionDirectory,
            "theirs",
            await theirsBytesTask,
            cancellationToken);

        return (basePath, oursPath, theirsPath);
    }

    /// <summary>
    /// Null bytes produce a zero-length file, and an existing file at the same path is overwritten.
    /// </summary>
    internal static async Task<string> WriteTempBytesAsync(
        string sessionDirectory,
        string fileName,
        byte[]? bytes,
        CancellationToken cancellationToken)
    {
        string path = Path.Combine(sessionDirectory, fileName);
        await File.WriteAllBytesAsync(path, bytes ?? [], cancellationToken);
        return path;
    }

    /// <summary>
    /// Returns a file path for one side of a file diff. A null revision means the working tree; any
    /// other revision is read as a blob and copied into the session directory.
    /// </summary>
    internal static async Task<string> WriteSideAsync(
        IGitHistoryService history,
        string repositoryPath,
        string? revision,
        string relativePath,
        string sessionDirectory,
        bool isOldSide,
        CancellationToken cancellationToken)
    {
        // Falls back to "old" or "new" when relativePath ends in a separator and so has no file
        // name.
        string name = Path.GetFileName(relativePath);
        if (string.IsNullOrEmpty(name))
        {
            name = isOldSide ? "old" : "new";
        }

        if (revision is null)
        {
            // Working-tree side: the old side is an empty temp file; the new
            // side is handed over as the live repository path, or an empty
            // temp file when a non-binary file does not exist.
            if (isOldSide)
            {
                // With no revision, the old side is always an empty file, so every line on the new
                // side shows as added.
                return await MaterializeEmptySideAsync(sessionDirectory, name, cancellationToken);
            }

            string fullPath = Path.Combine(repositoryPath, relativePath);
            string diffLeftPath;
            try
            {
                diffLeftPath = Path.GetFullPath(fullPath);
            }
            catch (Exception ex) when (
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException ||
                ex is IOException ||
                ex is UnauthorizedAccessException)
            {
                diffLeftPath = fullPath;
            }

            // When DiffOpenProbe reports Binary, the live path is returned without the existence
            // check that follows.
            if (DiffOpenProbe.Probe(diffLeftPath) is DiffOpenKind.Binary)
            {
                return diffLeftPath;
            }

            // A missing text file becomes an empty temp file, so the viewer still gets a path it
            // can open.
            if (!File.Exists(diffLeftPath))
            {
                return await MaterializeEmptySideAsync(sessionDirectory, name, cancellationToken);
            }

            // The working-tree side is the real file, not a copy, so it stays editable unless
            // --readonly is passed.
            return diffLeftPath;
        }

        // A null blob becomes an empty temp file named after the original file.
        byte[]? bytes = await history.ReadBlobAsync(repositoryPath, revision, relativePath, cancellationToken);
        if (bytes is null)
        {
            return await MaterializeEmptySideAsync(sessionDirectory, name, cancellationToken);
        }

        string extension = Path.GetExtension(relativePath);
        // For example, "src/app.json" on the old side is written as "old.json".
        string fileName = (isOldSide ? "old" : "new") + extension;
        return await WriteTempBytesAsync(sessionDirectory, fileName, bytes, cancellationToken);
    }

    private static async Task<string> MaterializeEmptySideAsync(
        string sessionDirectory,
        string name,
        CancellationToken cancellationToken)
    {
        string emptyTemp = Path.Combine(sessionDirectory, name);
        await File.WriteAllTextAsync(emptyTemp, string.Empty, cancellationToken);
        return emptyTemp;
    }

    /// <summary>
    /// A null or whitespace directory omits both tokens.
    /// </summary>
    internal static void AppendDataDirectory(IList<string> arguments, string? dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            return;
        }

        arguments.Add("--data-dir");
        arguments.Add(dataDirectory);
    }

    /// <summary>
    /// Called on every launch, with no caching. Override, app directory, PATH, then the OS probe:
    /// the first hit wins, and null means the tool was not found.
    /// </summary>
    internal static string? ResolveExecutable()
    {
        if (ExecutableOverride is { Length: > 0 })
        {
            return File.Exists(ExecutableOverride) ? ExecutableOverride : null;
        }

        string exeName = GetExecutableFileName(OperatingSystem.IsWindows());

        string sibling = Path.Combine(AppContext.BaseDirectory, exeName);
        if (File.Exists(sibling))
        {
            return sibling;
        }

        string? pathEnv = Environment.GetEnvironmentVariable("PATH");
        string? onPath = FindOnPath(exeName, pathEnv);
        if (onPath is not null)
        {
            return onPath;
        }

        if (OperatingSystem.IsWindows())
        {
            // where.exe is run by its full System32 path, so it does not depend on PATH to be
            // found.
            string where = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "where.exe");
            try
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = where,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Passes the bare ExecutableName, not exeName with ".exe".
                startInfo.ArgumentList.Add(ExecutableName);

                using Process? process = Process.Start(startInfo);
                if (process is null)
                {
                    return null;
                }

                // Only the first output line is read. It is read before the wait, which is capped
                // at 5000 ms and whose result is ignored.
                string? firstLine = process.StandardOutput.ReadLine();
                _ = process.WaitForExit(5000);
                // On Windows the method returns here, found or not; the which probes below run
                // only on other systems.
                return firstLine is { Length: > 0 } && File.Exists(firstLine) ? firstLine : null;
            }
            catch
            {
                return null;
            }
        }

        // Tries two absolute paths to which, then a bare "which" that is resolved through PATH.
        foreach (string whichPath in new[] { "/usr/bin/which", "/bin/which", "which" })
        {
            try
            {
                ProcessStartInfo startInfo = new()
                {
                    FileName = whichPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add(exeName);

                using Process? process = Process.Start(startInfo);
                if (process is null)
                {
                    continue;
                }

                string? firstLine = process.StandardOutput.ReadLine();
                _ = process.WaitForExit(5000);
                if (firstLine is { Length: > 0 } && File.Exists(firstLine))
                {
                    return firstLine;
                }
            }
            catch
            {
                // Probe the next candidate.
            }
        }

        return null;
    }

    /// <summary>
    /// Contains no await, so it runs to completion synchronously. Every exception is swallowed.
    /// </summary>
    private static async Task CleanupNowAsync(string sessionDirectory)
    {
        try
        {
            if (Directory.Exists(sessionDirectory))
            {
                Directory.Delete(sessionDirectory, recursive: true);
            }
        }
        catch
        {
            // Best effort cleanup; OS temp cleanup handles stragglers.
        }
    }

    /// <summary>
    /// Returns HasExited, or false when reading it throws, for instance on a Process object not
    /// tied to a started process.
    /// </summary>
    internal static bool ShouldDeleteSession(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs in order: wait for exit, pause 200 ms, delete the session directory, dispose the
    /// process, then call onExit. The callback therefore runs only after the temp files are gone.
    /// </summary>
    private async Task WaitForToolExitAsync(
        Process process,
        string sessionDirectory,
        Func<Task>? onExit)
    {
        try
        {
            // No cancellation token is passed, so this waits for as long as the viewer keeps
            // running.
            await process.WaitForExitAsync();
        }
        catch
        {
            // Tool is gone or unreachable; cleanup still happens below.
        }

        try
        {
            // Brief delay before cleanup so the tool can finish reading the
            // source files before the main process deletes them.
            await Task.Delay(TimeSpan.FromMilliseconds(200));
            await CleanupNowAsync(sessionDirectory);
        }
        catch
        {
            // Best effort.
        }
        finally
        {
            // In the finally block so the process is disposed even if the delay or cleanup throws.
            process.Dispose();
        }

        if (onExit is null)
        {
            return;
        }

        try
        {
            await InvokeOnExitAsync(onExit);
        }
        catch
        {
            // Caller-side failure must not turn the launcher into a
            // throwing API.
        }
    }

    /// <summary>
    /// Runs onExit through the Avalonia dispatcher when an application exists or the caller is
    /// already on the UI thread; otherwise it runs on the current thread.
    /// </summary>
    private static async Task InvokeOnExitAsync(Func<Task> onExit)
    {
        try
        {
            if (Application.Current is not null || Dispatcher.UIThread.CheckAccess())
            {
                // The Func<Task> overload awaits the task that onExit returns, not just its
                // synchronous start.
                await Dispatcher.UIThread.InvokeAsync(onExit);
                return;
            }
        }
        catch
        {
            // Fall through to in-place invocation.
        }

        await onExit.Invoke();
    }
}
