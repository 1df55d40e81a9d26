namespace MultiGitGui.Core.Editor;

/// <summary>
/// 上下文压缩时，每段隐藏区「显示上方 / 下方 / 全部」按钮的揭开量。不可变（record struct）：
/// 只声明数据与三个纯会计方法。累加与「全部」优先的规则都写在这三个方法里。
/// </summary>
/// <param name="FromStart">
/// skip 顶部已揭开的行数。语义是「已揭开」而非「还要再揭开」；累加而非替换：再点一次不会把已揭开的部分收回去。
/// </param>
/// <param name="FromEnd">skip 底部已揭开的行数，对应「下方」端。</param>
/// <param name="All">一次揭开整段隐藏区。</param>
public readonly record struct ContextSkipReveal(int FromStart, int FromEnd, bool All)
{
    /// <summary>
    /// 「上方」手势：把顶部揭开量加 <paramref name="chunk"/>，本身不封顶。
    /// <see cref="All"/> 已置位时原样返回，不改动计数。
    /// </summary>
    public ContextSkipReveal RevealAbove(int chunk)
        => All ? this : this with { FromStart = FromStart + chunk };

    /// <summary>与 <see cref="RevealAbove"/> 对称，作用在 <see cref="FromEnd"/> 端。</summary>
    public ContextSkipReveal RevealBelow(int chunk)
        => All ? this : this with { FromEnd = FromEnd + chunk };

    /// <summary>一次把整段隐藏区显示出来；两端计数清零。</summary>
    public ContextSkipReveal RevealAll() => new(0, 0, true);
}
