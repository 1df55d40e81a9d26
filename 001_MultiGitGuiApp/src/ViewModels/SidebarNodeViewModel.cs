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
public abstract class SidebarNodeViewModel : ObservableObject
{
    private bool _isExpanded;

    /// <summary>Every change by the user is saved back to the workspace.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                PersistExpanded(value);
            }
        }
    }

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
}
