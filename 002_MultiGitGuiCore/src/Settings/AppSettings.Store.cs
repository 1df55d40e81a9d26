/*
 * A settings store with current settings, load messages, a change event and save or update
 * methods, plus string constants naming diff tool window kinds.
 */
namespace MultiGitGui.Core.Settings;

public interface ISettingsStore
{
    AppSettings Current { get; }
    IReadOnlyList<string> LoadMessages { get; }
    event EventHandler<AppSettings>? Changed;
    void Save(AppSettings settings);
    void Update(Action<AppSettings> mutate);
}

public static class DiffToolWindowKinds
{
    public const string Default = "default";
    public const string File = "file";
    public const string Repo = "repo";
    public const string Viewer = "viewer";
    public const string Patch = "patch";
}
