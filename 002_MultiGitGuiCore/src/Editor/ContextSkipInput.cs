namespace MultiGitGui.Core.Editor;

/// <summary>上下文压缩判定的一条输入行：所属会话下标、两侧行号与判定角色。</summary>
/// <param name="IsAnchor">该行是否为锚点行。</param>
/// <param name="SessionIndex">指向 sessions 的下标。</param>
/// <param name="LeftLine">左侧行号。</param>
/// <param name="RightLine">右侧行号。</param>
/// <param name="Role">判定角色，默认 <see cref="ContextSkipRole.Code"/>。</param>
public readonly record struct ContextSkipInput(bool IsAnchor, int SessionIndex, int LeftLine, int RightLine,
    ContextSkipRole Role = ContextSkipRole.Code);
