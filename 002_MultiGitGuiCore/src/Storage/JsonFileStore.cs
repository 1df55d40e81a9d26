/*
 * Loads and saves one JSON document type through source-generated type info, sorting each load
 * into an outcome. A missing or blank file gives defaults as Missing; a read failure gives
 * defaults as Unreadable and leaves the file alone; bad JSON or a null result gives defaults as
 * Corrupt after moving the file aside. Save backs up the existing file, then writes the new text
 * through AtomicFileStore.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace MultiGitGui.Core.Storage;

public sealed record JsonLoadResult<T>(
    T Value,
    JsonLoadOutcome Outcome,
    string? Detail,
    string? QuarantinedPath)
{
    /// <summary>
    /// True for Missing, Unreadable and Corrupt alike.
    /// </summary>
    public bool UsedDefaults => Outcome != JsonLoadOutcome.Loaded;
}

public sealed class JsonFileStore<T> where T : class
{
    private readonly JsonTypeInfo<T> _typeInfo;
    /// <summary>
    /// Called once per fallback, so each result gets a new default object.
    /// </summary>
    private readonly Func<T> _defaultFactory;

    public JsonFileStore(JsonTypeInfo<T> typeInfo, Func<T> defaultFactory)
    {
        _typeInfo = typeInfo;
        _defaultFactory = defaultFactory;
    }

    public JsonLoadResult<T> Load(string path, string backupDirectory)
    {
        if (!File.Exists(path))
        {
            return new JsonLoadResult<T>(_defaultFactory(), JsonLoadOutcome.Missing, null, null);
        }

        string contents;
        try
        {
            contents = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            // The file stays in place, so a later load can still succeed.
            return new JsonLoadResult<T>(_defaultFactory(), JsonLoadOutcome.Unreadable, ex.Message, null);
        }

        // Whitespace-only content counts as missing, not corrupt, and is not quarantined.
        if (string.IsNullOrWhiteSpace(contents))
        {
            return new JsonLoadResult<T>(_defaultFactory(), JsonLoadOutcome.Missing, null, null);
        }

        try
        {
            var value = JsonSerializer.Deserialize(contents, _typeInfo);
            // A document containing only the JSON literal null deserializes to null and is handled
            // as corrupt.
            if (value is null)
            {
                var q = Quarantine(path, backupDirectory);
                return new JsonLoadResult<T>(_defaultFactory(), JsonLoadOutcome.Corrupt, "Document deserialised to null.", q);
            }

            return new JsonLoadResult<T>(value, JsonLoadOutcome.Loaded, null, null);
        }
        catch (JsonException ex)
        {
            var q = Quarantine(path, backupDirectory);
            return new JsonLoadResult<T>(_defaultFactory(), JsonLoadOutcome.Corrupt, ex.Message, q);
        }
    }

    public void Save(string path, T value, string backupDirectory, int retainedBackups)
    {
        // The backup comes first so the previous contents survive the write; CreateBackup swallows
        // its own errors, so a failed backup does not stop the save.
        AtomicFileStore.CreateBackup(path, backupDirectory, retainedBackups);
        var json = JsonSerializer.Serialize(value, _typeInfo);
        AtomicFileStore.WriteAllText(path, json);
    }

    /// <summary>
    /// Produces the same text Save would write, without touching disk.
    /// </summary>
    public string Serialize(T value) => JsonSerializer.Serialize(value, _typeInfo);

    private static string? Quarantine(string path, string backupDirectory) =>
        AtomicFileStore.QuarantineCorruptFile(path, backupDirectory);
}
