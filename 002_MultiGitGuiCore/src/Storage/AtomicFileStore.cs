using System.Text;

namespace MultiGitGui.Core.Storage;

/// <summary>
/// Static helpers for settings files: atomic text writes, rotating timestamped backups, quarantine
/// of damaged files and a writability probe.
/// </summary>
public static class AtomicFileStore
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Writes text that is either complete or absent. The text goes to a
    /// temporary file first; an existing destination is swapped in with
    /// File.Replace, falling back to File.Move(overwrite: true) when the
    /// replace is unsupported or fails.
    /// </summary>
    public static void WriteAllText(string path, string contents)
    {
        // GetFullPath first, so a bare file name still resolves to the current directory instead
        // of an empty directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentException("Path has no directory component: " + path, nameof(path));
        }

        Directory.CreateDirectory(directory);

        // The temporary file sits in the destination directory so the final rename stays on one
        // volume; the leading dot and the random suffix keep concurrent writers from colliding.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():n}.tmp");
        try
        {
            // CreateNew fails instead of reusing a leftover file with the same name.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            using (var writer = new StreamWriter(stream, Utf8NoBom))
            {
                writer.Write(contents);
                writer.Flush();
                // Forces the bytes to disk before the swap, so a crash cannot leave the
                // destination pointing at unwritten data.
                stream.Flush(flushToDisk: true);
            }

            ReplaceFile(temporaryPath, path);
        }
        finally
        {
            // Runs on success as well; after a successful move or replace the temporary file is
            // gone and the delete does nothing.
            TryDelete(temporaryPath);
        }
    }

    private static void ReplaceFile(string temporary, string destination)
    {
        // File.Replace requires an existing destination, so a first write is a plain move.
        if (!File.Exists(destination))
        {
            File.Move(temporary, destination);
            return;
        }

        try
        {
            File.Replace(temporary, destination, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        catch (PlatformNotSupportedException)
        {
            // The overwrite move gives up the replace's atomicity on platforms without it, but
            // still never leaves a half-written destination.
            File.Move(temporary, destination, overwrite: true);
        }
        catch (IOException)
        {
            // Replace failed; fall back to a move+overwrite.
            File.Move(temporary, destination, overwrite: true);
        }
    }

    public static void CreateBackup(string path, string backupDirectory, int retainedCount)
    {
        // Nothing to back up for a missing file, and a count of zero or less turns backups off.
        if (!File.Exists(path) || retainedCount <= 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(backupDirectory);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            // Milliseconds and zero-padded fields make the stamp sort the same way as a string and
            // by time, which pruning depends on. Example: 20240102-030405-006.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            var target = Path.Combine(backupDirectory, $"{name}.{stamp}{extension}.bak");
            // Two backups in the same millisecond share a name; overwrite keeps the copy from
            // throwing.
            File.Copy(path, target, overwrite: true);
            PruneBackups(backupDirectory, name, extension, retainedCount);
        }
        catch (Exception)
        {
            // Backups are best-effort; never block the primary operation.
        }
    }

    private static void PruneBackups(string backupDirectory, string name, string extension, int retainedCount)
    {
        var info = new DirectoryInfo(backupDirectory);
        // For "settings.json" the pattern is "settings.*.json.bak".
        var pattern = name + ".*" + extension + ".bak";
        var ordered = info.EnumerateFiles(pattern)
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Skip(retainedCount)
            .ToList();
        foreach (var stale in ordered)
        {
            TryDelete(stale.FullName);
        }
    }

    /// <summary>
    /// Moves a damaged file out of the way rather than overwriting it. Returns
    /// the path the file was moved to, or null if there was nothing to move.
    /// </summary>
    public static string? QuarantineCorruptFile(string path, string backupDirectory)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(backupDirectory);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            var name = Path.GetFileName(path);
            var target = Path.Combine(backupDirectory, $"{name}.corrupt-{stamp}");
            // The file is moved rather than copied, so the next save cannot overwrite the damaged
            // content before someone inspects it.
            File.Move(path, target, overwrite: true);
            return target;
        }
        catch (Exception)
        {
            // Returns null on failure as well as when there is nothing to move, so callers cannot
            // tell the two cases apart.
            return null;
        }
    }

    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best-effort housekeeping only.
        }
    }

    /// <summary>
    /// Probes whether the app can create, write, rename and delete a file in
    /// this directory. Truthfully reports per-directory writability rather than
    /// guessing from ACL metadata.
    /// </summary>
    public static StorageProbeResult ProbeWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex)
        {
            return StorageProbeResult.Failure("Cannot create directory: " + ex.Message);
        }

        // Random name so probes never hit a real file or each other.
        var probe = Path.Combine(directory, $".mgg-write-probe-{Guid.NewGuid():n}");
        try
        {
            using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte(0);
            }

            // The rename is tested too because atomic saves depend on it.
            var renamed = probe + ".renamed";
            File.Move(probe, renamed);
            File.Delete(renamed);
            return StorageProbeResult.Success();
        }
        catch (Exception ex)
        {
            // Either name may be left over depending on which step threw.
            TryDelete(probe);
            TryDelete(probe + ".renamed");
            return StorageProbeResult.Failure(ex.Message);
        }
    }
}

public sealed record StorageProbeResult(bool IsWritable, string? Error)
{
    public static StorageProbeResult Success() => new(true, null);

    public static StorageProbeResult Failure(string error) => new(false, error);
}
