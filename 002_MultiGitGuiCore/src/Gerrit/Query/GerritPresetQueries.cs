using System.Collections.Generic;

namespace MultiGitGui.Core.Gerrit.Query;

/// <summary>
/// Gerrit 查询预设 → 查询语句映射；attention 类预设依赖能力探测。
/// </summary>
public static class GerritPresetQueries
{
    /// <summary>把预设（含自定义）映射为 Gerrit 查询语句；attentionSupported 为 false 时 attention 类不可用（返回空串）。onlyOpen 时前缀 is:open。</summary>
    public static string Build(GerritPreset preset, string? customQuery, bool attentionSupported, bool onlyOpen = false)
    {
        // An empty base query, meaning an unsupported attention preset or a blank custom query,
        // returns empty even when onlyOpen is set. Callers must treat empty as "cannot query".
        var baseQuery = BuildBase(preset, customQuery, attentionSupported);
        if (string.IsNullOrWhiteSpace(baseQuery))
        {
            return string.Empty;
        }

        // The prefix is joined by a space, which the query syntax treats as AND. For example,
        // "owner:self" becomes "is:open owner:self". A base query holding OR is parenthesised,
        // because AND binds tighter than OR and the prefix must apply to all of it.
        if (onlyOpen && baseQuery.Contains("OR", StringComparison.Ordinal))
        {
            return "is:open (" + baseQuery + ")";
        }

        return onlyOpen ? "is:open " + baseQuery : baseQuery;
    }

    private static string BuildBase(GerritPreset preset, string? customQuery, bool attentionSupported)
    {
        return preset switch
        {
            GerritPreset.Default => attentionSupported ? "(owner:self OR reviewer:self OR cc:self OR is:attention)" : "(owner:self OR reviewer:self OR cc:self)",
            GerritPreset.NeedsAttention => attentionSupported ? "attention:self" : string.Empty,
            GerritPreset.CreatedByMe => "owner:self",
            GerritPreset.CcMe => "-is:ignored -is:wip cc:self",
            GerritPreset.Custom => customQuery?.Trim() ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>是否为依赖 attention 能力的预设。</summary>
    public static bool RequiresAttention(GerritPreset preset) => preset is GerritPreset.Default or GerritPreset.NeedsAttention;

    /// <summary>工具条预设的标签。</summary>
    public static IReadOnlyList<string> AllPresetLabels => ["CreatedByMe", "Default", "NeedsAttention", "CcMe", "Custom"];

    /// <summary>工具条直接选择的预设集合。</summary>
    public static IReadOnlyList<GerritPreset> ToolbarPresets { get; } = [
        GerritPreset.CreatedByMe,
        GerritPreset.Default,
        GerritPreset.NeedsAttention,
        GerritPreset.CcMe,
        GerritPreset.Custom,
    ];
}
