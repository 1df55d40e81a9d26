/*
 * Enums for the close behavior and theme preference settings.
 */
namespace MultiGitGui.Core.Settings;

public enum CloseBehavior { Ask, Exit, MinimizeToTray }

public enum ThemePreference { System, Light, Dark }
