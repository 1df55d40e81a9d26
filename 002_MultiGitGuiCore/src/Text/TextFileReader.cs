/*
 * Turns a file path or raw bytes into a TextFileResult holding decoded text, detected encoding,
 * line ending and an error kind. Read loads the bytes and passes them to Decode, which picks a
 * decoding path from TextFileEncoding.DetectEncoding. Failures come back as empty text with a
 * reason, not as exceptions.
 */
using System;
using System.IO;
using System.Text;

namespace MultiGitGui.Core.Text;

public sealed record TextFileResult(
    string Text,
    string? Error,
    TextFileEncoding.EditorEncoding Encoding,
    string Eol,
    TextFileReadErrorKind ErrorKind = TextFileReadErrorKind.None)
{
    /// <summary>
    /// A missing file gives true, since its Error stays null, while I/O, binary and encoding
    /// failures carry a message and give false.
    /// </summary>
    public bool IsEmpty => Text.Length == 0 && Error is null;
}

public static class TextFileReader
{
    public static TextFileResult Read(string path)
    {
        if (!File.Exists(path))
            return new(string.Empty, null, TextFileEncoding.EditorEncoding.Utf8, "\n", TextFileReadErrorKind.Missing);

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new(string.Empty, ex.Message, TextFileEncoding.EditorEncoding.Utf8, "\n", TextFileReadErrorKind.Io);
        }

        return Decode(bytes);
    }

    public static TextFileResult Decode(byte[] bytes)
    {
        var encoding = TextFileEncoding.DetectEncoding(bytes);
        try
        {
            var text = encoding switch
            {
                TextFileEncoding.EditorEncoding.Utf16Le => DecodeUtf16(bytes, bigEndian: false),
                TextFileEncoding.EditorEncoding.Utf16Be => DecodeUtf16(bytes, bigEndian: true),
                TextFileEncoding.EditorEncoding.Utf8Bom => DecodeUtf8Bom(bytes),
                _ when bytes.AsSpan().IndexOf((byte)0) >= 0 => throw new BinaryFileException(),
                _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes)
            };

            return new(text, null, encoding, TextFileEncoding.DetectEol(text), TextFileReadErrorKind.None);
        }
        catch (BinaryFileException)
        {
            return new(string.Empty, "binary", encoding, "\n", TextFileReadErrorKind.Binary);
        }
        catch (DecoderFallbackException ex)
        {
            return new(string.Empty, ex.Message, encoding, "\n", TextFileReadErrorKind.Encoding);
        }
    }

    private static string DecodeUtf16(byte[] bytes, bool bigEndian)
    {
        var encoding = new UnicodeEncoding(bigEndian: bigEndian, byteOrderMark: true);
        // GetString keeps a leading mark as a character, so the two mark bytes are skipped when
        // they match the chosen byte order.
        if (!bigEndian && bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe)
            return encoding.GetString(bytes, 2, bytes.Length - 2);
        if (bigEndian && bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff)
            return encoding.GetString(bytes, 2, bytes.Length - 2);

        return encoding.GetString(bytes);
    }

    private static string DecodeUtf8Bom(byte[] bytes)
    {
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes, 3, bytes.Length - 3);
    }

    /// <summary>
    /// Carries the zero-byte case out of the switch expression to the Binary result.
    /// </summary>
    private sealed class BinaryFileException : Exception;
}
