using MultiGitGui.Core.Models;

namespace MultiGitGui.App.ViewModels;

/// <summary>A repository row of the sidebar, holding the repository's status row.</summary>
public sealed class RepositoryNodeViewModel : SidebarNodeViewModel
{
    private readonly Action<string, string, bool> _persistExpanded;

    public RepositoryNodeViewModel(
        RepositoryStatusViewModel status,
        ProjectNodeViewModel projectNode,
        Action<string, string, bool> persistExpanded)
    {
        Status = status;
        ProjectNode = projectNode;
        _persistExpanded = persistExpanded;
        InitializeExpanded(status.Entry.IsExpanded);
    }

    public RepositoryStatusViewModel Status { get; }

    public ProjectNodeViewModel ProjectNode { get; }

    public RepositoryEntry Entry => Status.Entry;

    /// <summary>
    /// A repository listed by two projects gets a node in each, so the id carries the project.
    /// </summary>
    public override string Id => ProjectNode.Project.Id + "/" + Entry.Id;

    public override string Name => Status.DisplayName;

    public override SidebarNodeKind Kind => SidebarNodeKind.Repository;

    protected override void PersistExpanded(bool expanded) =>
        _persistExpanded(ProjectNode.Project.Id, Entry.Id, expanded);
}
