using Avalonia;

namespace MultiGitGui.Ui.Theming;

/// <summary>
/// Rayon du langage d'elevation. Chaque visuel piloté par le theme consomme le
/// meme token au lieu d'un corner radius code en dur : le panel, le bouton
/// principal et la zone de contenu concentrique derivent donc ensemble.
/// </summary>
public static class RadiusTokens
{
    public const string Small = "MggRadiusSmall";
    public const string Medium = "MggRadiusMedium";
    public const string Large = "MggRadiusLarge";
    public const string Window = "MggRadiusWindow";

    /// <summary>
    /// Looks the key up under the application's current theme variant; with no application, no
    /// resource, or a value that is not a CornerRadius, returns a uniform radius of fallback on all
    /// four corners.
    /// </summary>
    public static CornerRadius Get(string key, double fallback)
    {
        var resources = Application.Current;
        if (resources?.TryGetResource(key, resources.ActualThemeVariant, out var value) == true
            && value is CornerRadius radius)
        {
            return radius;
        }

        return new CornerRadius(fallback);
    }
}
