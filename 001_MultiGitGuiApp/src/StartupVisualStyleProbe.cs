using System;
using System.IO;
using System.Text.Json;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.App;

internal static class StartupVisualStyleProbe
{
    /// <summary>
    /// Any failure while parsing arguments or locating storage falls back to Neumorphic so startup
    /// never aborts over the style choice.
    /// </summary>
    public static VisualStyle Resolve(string[] args)
    {
        try
        {
            var options = BootstrapOptions.Parse(args);
            var location = StorageLocationService.Resolve(options);
            return ReadStyle(location.Layout.SettingsFile);
        }
        catch
        {
            return VisualStyle.Neumorphic;
        }
    }

    /// <summary>
    /// Reads only ui.visualStyle from the settings JSON; missing, blank, non-object or unreadable
    /// input all yield Neumorphic.
    /// </summary>
    internal static VisualStyle ReadStyle(string settingsFile)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(settingsFile) || !File.Exists(settingsFile))
                return VisualStyle.Neumorphic;
            using var stream = File.OpenRead(settingsFile);
            // Trailing commas and comments are tolerated so a hand-edited settings file still
            // yields its style.
            using var document = JsonDocument.Parse(
                stream,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return VisualStyle.Neumorphic;
            foreach (var rootProperty in document.RootElement.EnumerateObject())
            {
                // Scans instead of indexing so a "ui" of the wrong JSON kind is skipped rather
                // than throwing.
                if (!rootProperty.NameEquals("ui") ||
                    rootProperty.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                foreach (var uiProperty in rootProperty.Value.EnumerateObject())
                {
                    if (!uiProperty.NameEquals("visualStyle") ||
                        uiProperty.Value.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    // The startup probe must use the exact same platform gate
                    // as AppSettingsNormalizer. Otherwise a stale settings
                    // file can build macOS-only native backdrop resources
                    // into the not-yet-started Application resource dictionary.
                    if (Enum.TryParse<VisualStyle>(
                            uiProperty.Value.GetString(),
                            ignoreCase: true,
                            out var style) &&
                        Enum.IsDefined(style))
                    {
                        // IsDefined rejects numeric strings such as "42" that TryParse accepts but
                        // that name no member; NativeBlur is downgraded where the platform cannot
                        // host it.
                        return style == VisualStyle.NativeBlur &&
                               !NativeBackdropNormalizer.IsSupportedPlatform
                            ? VisualStyle.Neumorphic
                            : style;
                    }
                }
            }
        }
        catch
        {
            // Startup must survive corrupt or partially written settings.
        }
        return VisualStyle.Neumorphic;
    }
}
