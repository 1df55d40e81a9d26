/*
 * Holds one assembled context-skip projection: the slot sequence, the set of hidden session
 * indices, and a map from session index to render index. The two lookups answer per-session
 * queries, and StepVisible uses the hidden set to move between sessions while passing over
 * collapsed ones.
 */
using System.Collections.Generic;

namespace MultiGitGui.Core.Editor;

/// <summary>
/// 一份上下文压缩投影的组装快照：槽位序列、隐藏会话集合，以及会话到渲染下标的映射。
/// </summary>
public sealed class ContextSkipProjection
{
    /// <summary>组装槽位序列。</summary>
    public IReadOnlyList<ContextSkipSlot> Slots { get; }

    private readonly HashSet<int> _hidden;
    private readonly Dictionary<int, int> _sessionToDisplay;

    /// <summary>仅供程序集内部构造。</summary>
    internal ContextSkipProjection(IReadOnlyList<ContextSkipSlot> slots,
        HashSet<int> hidden, Dictionary<int, int> sessionToDisplay)
    {
        Slots = slots;
        _hidden = hidden;
        _sessionToDisplay = sessionToDisplay;
    }

    /// <summary>该会话是否被当前投影隐藏（索引落在隐藏集合内即为真）。</summary>
    public bool IsHidden(int sessionIndex) => _hidden.Contains(sessionIndex);

    /// <summary>该会话在投影槽位中的渲染下标；返回 -1 表示未出现。</summary>
    public int DisplayIndexForSession(int sessionIndex)
        => _sessionToDisplay.TryGetValue(sessionIndex, out int display) ? display : -1;

    /// <summary>
    /// 沿方向跳过连续的隐藏会话，返回下一条**可见**会话的索引。
    /// 一个可见候选都没找到就返回越界的计数器值，调用方直接当成「已到边界」处理。
    /// </summary>
    public int StepVisible(int sessionIndex, int direction, int rowCount)
    {
        int candidate = sessionIndex + direction;
        // Casting to uint folds both bounds into one test, because a negative candidate becomes
        // huge and fails like one at rowCount. Example: with hidden {3,4}, sessionIndex 2,
        // direction 1 and rowCount 10, the loop passes over 3 and 4 and returns 5. Starting at 1
        // with direction -1 and 0 hidden, it returns -1.
        while ((uint)candidate < (uint)rowCount && _hidden.Contains(candidate))
            candidate += direction;
        return candidate;
    }
}
