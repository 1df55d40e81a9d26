namespace MultiGitGui.Core.Gerrit.Query;

/// <summary>The change lists the Gerrit helper offers; <see cref="GerritPresetQueries"/> turns each into a query.</summary>
public enum GerritPreset
{
    Default,
    NeedsAttention,
    CreatedByMe,
    CcMe,
    Custom
}
