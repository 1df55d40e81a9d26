using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Ui.Collections;

namespace MultiGitGui.App.ViewModels;

/// <summary>What a sidebar node stands for.</summary>
public enum SidebarNodeKind
{
    Project,
    Repository
}

/// <summary>
/// A node of the workspace sidebar tree: a project, or a repository with the repositories nested
/// inside its folder as children.
/// </summary>
public abstract partial class SidebarNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>Unique across the whole tree, so selection and expansion survive a rebuild.</summary>
    public abstract string Id { get; }

    public abstract string Name { get; }

    public abstract SidebarNodeKind Kind { get; }

    public RangeObservableCollection<SidebarNodeViewModel> Children { get; } = [];

    /// <summary>
    /// Every repository node in this subtree in tree order; a repository node lists itself first.
    /// </summary>
    public IEnumerable<RepositoryNodeViewModel> Repositories =>
        WorkspaceSidebarViewModel.EnumerateSubtree(this).OfType<RepositoryNodeViewModel>();

    /// <summary>
    /// Sets the starting state without saving it back to the workspace.
    /// </summary>
    protected void InitializeExpanded(bool expanded) => _isExpanded = expanded;

    protected abstract void PersistExpanded(bool expanded);

    partial void OnIsExpandedChanged(bool value) => PersistExpanded(value);
}
