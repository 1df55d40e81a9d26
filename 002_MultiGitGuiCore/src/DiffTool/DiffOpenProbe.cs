/*
 * Decides how a path should be opened for diffing by first gathering file-system facts and then
 * classifying them. Probe chains ReadFacts, ReadSample and Classify, and the one facts value is
 * shared. ReadSample therefore skips the same directories, links, devices and oversized files that
 * Classify rejects. Classify works only on the facts and sample bytes, so it can be called with
 * hand-built facts. IO, access and argument failures collapse to an all-false, non-existent facts
 * value instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MultiGitGui.Core.DiffTool;

/// <summary>
/// Snapshot of one path as ReadFacts saw it. Length is zero for directories and missing paths, and
/// Extension keeps the leading dot as FileInfo reports it, for example ".png".
/// </summary>
public readonly record struct DiffOpenFacts(
    bool Exists,
    bool IsDirectory,
    bool IsReparsePoint,
    bool HasLinkTarget,
    bool IsDevice,
    long Length,
    string Extension);

public static class DiffOpenProbe
{
    /// <summary>
    /// Matched case-insensitively, so "photo.PNG" is an image; only the extension is checked, not
    /// the content.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes; larger files are classified Unsupported and never sampled.
    /// </summary>
    public const long MaxFullReadBytes = 20 * 1024 * 1024;

    public static DiffOpenKind Probe(string path)
    {
        var facts = ReadFacts(path);
        return Classify(facts, ReadSample(path, facts));
    }

    public static DiffOpenKind Classify(DiffOpenFacts facts, ReadOnlySpan<byte> sample)
    {
        // Directories, reparse points, links and devices are rejected before the existence check,
        // though ReadFacts reports none of these flags for a missing path.
        if (facts.IsDirectory || facts.IsReparsePoint || facts.HasLinkTarget || facts.IsDevice)
        {
            return DiffOpenKind.Unsupported;
        }

        // A path that does not exist is reported as Text rather than Unsupported.
        if (!facts.Exists)
        {
            return DiffOpenKind.Text;
        }

        if (facts.Length > MaxFullReadBytes)
        {
            return DiffOpenKind.Unsupported;
        }

        // The extension wins over content sniffing, so a .png full of zero bytes is still Image.
        if (ImageExtensions.Contains(facts.Extension))
        {
            return DiffOpenKind.Image;
        }

        // Any zero byte in the sample marks binary; an empty sample, such as from a zero-length or
        // unreadable file, falls through to Text.
        for (var index = 0; index < sample.Length; index++)
        {
            if (sample[index] == 0)
            {
                return DiffOpenKind.Binary;
            }
        }

        return DiffOpenKind.Text;
    }

    public static byte[] ReadSample(string path, DiffOpenFacts facts)
    {
        if (!facts.Exists || facts.IsDirectory || facts.IsReparsePoint || facts.HasLinkTarget || facts.IsDevice)
        {
            return Array.Empty<byte>();
        }

        if (facts.Length > MaxFullReadBytes)
        {
            return Array.Empty<byte>();
        }

        try
        {
            using FileStream stream = File.OpenRead(path);
            // At most the first 8000 bytes are read; a 3-byte file gives a 3-byte array.
            int length = (int)Math.Min(8000, stream.Length);
            if (length <= 0)
            {
                return Array.Empty<byte>();
            }

            byte[] sample = new byte[length];
            // A single Read may return fewer bytes than asked, so the array is trimmed to what
            // actually arrived.
            int read = stream.Read(sample, 0, length);
            if (read < length)
            {
                Array.Resize(ref sample, read);
            }

            return sample;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable file yields an empty sample, which Classify treats as text unless the
            // extension is an image.
            return Array.Empty<byte>();
        }
    }

    public static DiffOpenFacts ReadFacts(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                return new DiffOpenFacts(false, false, false, false, false, 0, string.Empty);
            }

            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return new DiffOpenFacts(false, false, false, false, false, 0, string.Empty);
            }

            bool isDirectory = (attributes & FileAttributes.Directory) != 0;
            bool isReparse = (attributes & FileAttributes.ReparsePoint) != 0;
            bool isDevice = (attributes & FileAttributes.Device) != 0;

            bool hasLinkTarget;
            long length;
            string extension;
            try
            {
                var info = new FileInfo(path);
                // LinkTarget is non-null for symbolic links and junctions, and is checked
                // separately from the ReparsePoint attribute.
                hasLinkTarget = info.LinkTarget is not null;
                length = info.Exists ? info.Length : 0;
                extension = info.Extension ?? string.Empty;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return new DiffOpenFacts(false, false, false, false, false, 0, string.Empty);
            }

            // Either a file or a directory counts as existing; anything else returns the all-false
            // value.
            bool exists = File.Exists(path) || Directory.Exists(path);
            if (!exists)
            {
                return new DiffOpenFacts(false, false, false, false, false, 0, string.Empty);
            }

            if (isDirectory)
            {
                // Directories report zero length whatever FileInfo says.
                return new DiffOpenFacts(true, true, isReparse, hasLinkTarget, isDevice, 0, extension);
            }

            return new DiffOpenFacts(true, false, isReparse, hasLinkTarget, isDevice, length, extension);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new DiffOpenFacts(false, false, false, false, false, 0, string.Empty);
        }
    }
}
