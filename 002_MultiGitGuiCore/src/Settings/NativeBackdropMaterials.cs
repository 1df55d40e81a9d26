namespace MultiGitGui.Core.Settings;

/// <summary>The Windows system backdrop a window asks for.</summary>
public enum WindowsBackdropMaterial { Auto, Mica, MicaAlt, Acrylic, TintedAcrylic, Blur }

/// <summary>The macOS visual-effect material a window asks for.</summary>
public enum MacBackdropMaterial { Auto, WindowBackground, Sidebar, Titlebar, Hud, FullScreenUi, ContentBackground, CustomRadius }

/// <summary>Where the backdrop's tint colour comes from.</summary>
public enum NativeTintMode { SystemAccent, Custom }

/// <summary>Where the window border colour comes from.</summary>
public enum NativeBorderMode { System, Custom }
