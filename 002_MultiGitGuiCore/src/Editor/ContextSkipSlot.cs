namespace MultiGitGui.Core.Editor;

/// <summary>
/// 上下文压缩投影的组装槽位。
///
/// 两种槽位通过 sealed record 表达：Content 透传一条会话，Skip 表达一段被压缩的隐藏区。
/// reveal 状态按 <c>Key</c> 续存。
/// </summary>
public abstract record ContextSkipSlot
{
    /// <summary>承载一条未隐藏会话的内容槽位；不携带任何判定信息，纯透传。</summary>
    /// <param name="SessionIndex">指向 sessions 的下标。</param>
    public sealed record Content(int SessionIndex) : ContextSkipSlot;

    /// <summary>
    /// 表达一段可压缩的隐藏区。<paramref name="HiddenSessionStart"/> / <paramref name="HiddenSessionCount"/>
    /// 描述隐藏区覆盖的会话范围；<paramref name="Key"/> 是 reveal 状态续存的稳定身份。
    /// </summary>
    /// <param name="Key">身份键；reveal 状态按它续存。</param>
    /// <param name="HiddenCount">隐藏的行数。</param>
    /// <param name="ShowAbove">是否提供「上方」按钮。</param>
    /// <param name="ShowBelow">是否提供「下方」按钮。</param>
    /// <param name="HiddenSessionStart">隐藏区顶行的会话下标。</param>
    /// <param name="HiddenSessionCount">隐藏区的会话条数。</param>
    public sealed record Skip(string Key, int HiddenCount, bool ShowAbove, bool ShowBelow,
        int HiddenSessionStart, int HiddenSessionCount) : ContextSkipSlot;
}
