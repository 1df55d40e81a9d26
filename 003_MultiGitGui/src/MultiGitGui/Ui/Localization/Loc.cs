namespace MultiGitGui.Ui.Localization;

/// <summary>
/// Static accessor for localized text so all call sites stay short. The service instance passed to
/// <c>Initialize</c> is stored here, so <c>{ Binding }</c> markup (bound through <c>Instance</c>) and code
/// lookups (<c>Loc.Get</c>) see the same language, and every language switch refreshes both. If
/// <c>Initialize</c> has not run, <c>Instance</c> lazily creates a standalone service.
/// </summary>
public static class Loc
{
    private static ILocalizationService? _instance;

    /// <summary>
    /// The fallback instance is kept, so a later Initialize replaces it and bindings already
    /// created against the old instance keep that one.
    /// </summary>
    public static ILocalizationService Instance => _instance ??= new LocalizationService();

    /// <summary>
    /// Must run before any markup is loaded for bindings and code lookups to share one service.
    /// </summary>
    public static void Initialize(ILocalizationService service) => _instance = service;

    public static string Get(string key) => Instance.Get(key);

    public static string Format(string key, params object[] args) => Instance.Format(key, args);
}
