using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>A project row of the sidebar; its children are the project's top-level repositories.</summary>
public sealed class ProjectNodeViewModel : SidebarNodeViewModel
{
    private readonly ILocalizationService _localization;
    private readonly Action<string, bool> _persistExpanded;

    public ProjectNodeViewModel(Project project, ILocalizationService localization, Action<string, bool> persistExpanded)
    {
        Project = project;
        _localization = localization;
        _persistExpanded = persistExpanded;
        InitializeExpanded(project.IsExpanded);
    }

    public Project Project { get; }

    public override string Id => Project.Id;

    public override string Name => Project.Name;

    public override SidebarNodeKind Kind => SidebarNodeKind.Project;

    public int RepositoryCount { get; private set; }

    public string RepositoryCountLabel => _localization.Format("StatusRepositories", RepositoryCount);

    /// <summary>
    /// Recounts the repositories under the project, nested ones included. Called once the children
    /// are in place.
    /// </summary>
    public void RefreshAggregate()
    {
        RepositoryCount = Repositories.Count();
        OnPropertyChanged(nameof(RepositoryCount));
        OnPropertyChanged(nameof(RepositoryCountLabel));
    }

    protected override void PersistExpanded(bool expanded) => _persistExpanded(Project.Id, expanded);
}
