namespace MultiGitGui.Core.Settings;

/// <summary>One screen's working area in physical pixels.</summary>
public readonly record struct PixelWorkingArea(int X, int Y, int Width, int Height);
