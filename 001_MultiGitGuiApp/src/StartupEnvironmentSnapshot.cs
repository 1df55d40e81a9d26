/*
 * Builds one log line describing the runtime environment at startup. It covers the OS, process
 * architecture, macOS renderer and chrome modes, cultures, language environment variables, the
 * language the localization service settled on, and the visual-effect settings. Values go out as
 * space-separated key=value pairs in a fixed order, and text values pass through Escape so the
 * record stays on one line.
 */
using System.Runtime.InteropServices;
using System.Text;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App;

internal static class StartupEnvironmentSnapshot
{
    public static string Format(AppSettings settings, ILocalizationService localization)
    {
        var builder = new StringBuilder();
        builder.Append("startup environment");
        builder.Append(" os=").Append(Escape(RuntimeInformation.OSDescription));
        builder.Append(" arch=").Append(RuntimeInformation.ProcessArchitecture);
        builder.Append(" avaloniaMacRenderer=").Append(Escape(MacOsRendererOptions.EffectiveRenderingModeDescription));
        builder.Append(" avaloniaMacChrome=").Append(Escape(MacOsChromeOptions.EffectiveChromeDescription));
        builder.Append(" uiCulture=").Append(System.Globalization.CultureInfo.CurrentUICulture.Name);
        builder.Append(" culture=").Append(System.Globalization.CultureInfo.CurrentCulture.Name);
        builder.Append(" lang=").Append(Escape(Environment.GetEnvironmentVariable("LANG")));
        AppendMacLanguageEnv(builder);
        builder.Append(" resolvedLanguage=").Append(Escape(localization.LanguageId));
        builder.Append(" enableVisualEffects=").Append(settings.Ui.EnableVisualEffects);
        builder.Append(" enableLiveBackdrop=").Append(settings.Ui.EnableLiveBackdrop);
        builder.Append(" backdropSource=").Append(BackdropSourceMode.Description);
        builder.Append(" reduceMotion=").Append(settings.Ui.ReduceMotion);
        return builder.ToString();
    }

    /// <summary>
    /// Adds the macOS preferred-language list and LC_ALL only when running on macOS; on other
    /// systems nothing is appended.
    /// </summary>
    private static void AppendMacLanguageEnv(StringBuilder builder)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        var macSnapshot = MacPreferredLanguages.ReadSnapshot();
        // The read status picks the text. Unavailable and empty reads get separate placeholder
        // markers, so they can be told apart; otherwise the languages are joined with commas, e.g.
        // en,de.
        var appleLanguages = macSnapshot.Status switch
        {
            MacPreferredLanguagesReadStatus.Unavailable => "<unavailable>",
            MacPreferredLanguagesReadStatus.Empty => "<empty>",
            _ => string.Join(",", macSnapshot.Languages)
        };
        builder.Append(" appleLanguages=").Append(Escape(appleLanguages));
        builder.Append(" lcAll=").Append(Escape(Environment.GetEnvironmentVariable("LC_ALL")));
    }

    /// <summary>
    /// Null becomes the marker &lt;null&gt;, and each carriage return or line feed becomes a space;
    /// other characters pass unchanged.
    /// </summary>
    private static string Escape(string? value)
        => value is null ? "<null>" : value.Replace('\n', ' ').Replace('\r', ' ');
}
