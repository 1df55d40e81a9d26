using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Settings;

/// <summary>
/// Owns settings.json under the storage layout. It is read once at construction (a missing, corrupt
/// or unreadable file yields defaults, the latter two with a <see cref="LoadMessages"/> entry) and
/// written through <see cref="Save"/> or <see cref="Update"/>, each of which raises
/// <see cref="Changed"/> with the new settings.
/// </summary>
public sealed class SettingsStore : ISettingsStore
{
    private readonly IStoragePathProvider _paths;
    private readonly JsonFileStore<AppSettings> _store = new(
        AppJsonContext.Default.AppSettings,
        static () => new AppSettings());

    private readonly List<string> _loadMessages = [];
    private readonly Lock _gate = new();

    public SettingsStore(IStoragePathProvider paths)
    {
        _paths = paths;
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    public IReadOnlyList<string> LoadMessages => _loadMessages;

    public event EventHandler<AppSettings>? Changed;

    private AppSettings Load()
    {
        var result = _store.Load(_paths.Layout.SettingsFile, _paths.Layout.BackupDirectory);
        switch (result.Outcome)
        {
            case JsonLoadOutcome.Corrupt:
                _loadMessages.Add(
                    $"settings.json could not be read and was moved to {result.QuarantinedPath}. " +
                    $"Default settings are in use. ({result.Detail})");
                break;
            case JsonLoadOutcome.Unreadable:
                _loadMessages.Add($"settings.json could not be opened; default settings are in use. ({result.Detail})");
                break;
        }

        var settings = result.Value;
        if (settings.SchemaVersion > AppSettings.CurrentSchemaVersion)
        {
            _loadMessages.Add(
                $"settings.json was written by a newer version (schema {settings.SchemaVersion}); " +
                "unknown settings may be dropped when it is saved again.");
        }

        return settings;
    }

    public void Save(AppSettings settings)
    {
        lock (_gate)
        {
            settings.SchemaVersion = AppSettings.CurrentSchemaVersion;
            _store.Save(_paths.Layout.SettingsFile, settings, _paths.Layout.BackupDirectory, settings.Log.RetainedFileCount);
            Current = settings;
        }

        Changed?.Invoke(this, settings);
    }

    public void Update(Action<AppSettings> mutate)
    {
        // A copy is mutated, so a mutation that throws leaves Current untouched.
        var copy = Current.Clone();
        mutate(copy);
        Save(copy);
    }

    /// <summary>
    /// The canonical form of a review server address: an absolute http(s) URL without query,
    /// fragment or trailing slash; null for anything else.
    /// </summary>
    public static string? NormalizeGerritUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }
}
