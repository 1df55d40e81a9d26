namespace MultiGitGui.Core.Editor;

/// <summary>
/// <see cref="ContextSkipInput"/> 中一行在判定里的角色。显式命名而非 bool，避免调用方误传。
/// </summary>
public enum ContextSkipRole
{
    /// <summary>
    /// Code is the default role in ContextSkipInput.
    /// </summary>
    Code,
    Anchor,
}
