namespace MultiGitGui.Core.Settings;

/// <summary>
/// Marks a settings class whose Clone copies every member, nested sections included.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DeepCloneAttribute : Attribute;
