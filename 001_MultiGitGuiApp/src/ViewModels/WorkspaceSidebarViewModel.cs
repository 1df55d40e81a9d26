/*
 * Drives the workspace sidebar. It builds a tree of project and repository nodes from the
 * workspace store, turns the selection into a RepositoryScope, and runs the sidebar commands that
 * create, add, scan, clone, initialise, reorder, rename and remove. Commands that change projects
 * or repositories update the workspace through the store and then call BuildTree. BuildTree
 * discards every node and row, rebuilds them, re-indexes them by repository path in _byPath and
 * _pathToProjects, and restores expansion and selection by node id. Selection changes from the
 * view arrive through OnSelectionChanged or the SelectedNode property and end in RecomputeScope,
 * which assigns Scope and so raises ScopeChanged. Rows are filled from cached repository state as
 * they are built, and newly added repositories are refreshed through the refresh session.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Collections;
using MultiGitGui.Ui.Localization;
using MultiGitGui.App.ViewModels.Dialogs;

namespace MultiGitGui.App.ViewModels;

public sealed partial class WorkspaceSidebarViewModel : ObservableObject
{
    /// <summary>
    /// Observable tree of project nodes and their nested repository nodes.
    /// </summary>
    public RangeObservableCollection<SidebarNodeViewModel> Tree { get; }

    /// <summary>Multi-selected nodes driving the scope.</summary>
    public ObservableCollection<SidebarNodeViewModel> SelectedNodes { get; }

    /// <summary>Status rows for each normalised repository path (one per owning project).</summary>
    private readonly Dictionary<string, List<RepositoryStatusViewModel>> _byPath;

    /// <summary>Projects owning each repository path; multiple for repositories shared across
    /// projects.</summary>
    private readonly Dictionary<string, List<ProjectNodeViewModel>> _pathToProjects;

    /// <summary>
    /// These services come from the constructor and are readonly. Every command reaches the
    /// workspace model, dialogs, git and background services only through them.
    /// </summary>
    private readonly IWorkspaceStore _workspaceStore;
    private readonly IRepositoryStateService _state;
    private readonly ILocalizationService _localization;
    private readonly IDialogService _dialogs;
    private readonly IRepositoryScanner _scanner;
    private readonly IGitCommandService _commands;
    private readonly IGitQueryService _queries;
    private readonly IRepositoryOperationScheduler _scheduler;
    private readonly ISettingsStore _settings;
    private readonly OperationCoordinator _coordinator;
    private readonly IRefreshSession _refreshSession;
    private readonly IBackgroundFetchService _backgroundFetch;
    private readonly IRepositoryMetadataSnapshotCache _metadata;
    private readonly IOperationTranscriptRecorder _transcript;

    /// <summary>
    /// The single focused node. Its generated setter calls OnSelectedNodeChanged, which recomputes
    /// the scope unless a rebuild is restoring the selection. RecomputeScope falls back to this
    /// node when SelectedNodes is empty.
    /// </summary>
    [ObservableProperty]
    private SidebarNodeViewModel _selectedNode;

    /// <summary>
    /// The resolved scope of the current selection. After construction it is assigned only in
    /// RecomputeScope, and the generated OnScopeChanged hook turns each change into the
    /// ScopeChanged event.
    /// </summary>
    [ObservableProperty]
    private RepositoryScope _scope;

    /// <summary>True while the selection is restored after a rebuild so the selection changes made
    /// there do not recompute the scope on their own.</summary>
    private bool _suppressSelectionSync;

    /// <summary>Selection target for the next rebuild, overriding the current selection.</summary>
    private string _selectAfterRebuild;

    public WorkspaceSidebarViewModel(
        IWorkspaceStore workspaceStore,
        IRepositoryStateService state,
        ILocalizationService localization,
        IDialogService dialogs,
        IRepositoryScanner scanner,
        IGitCommandService commands,
        IGitQueryService queries,
        IRepositoryOperationScheduler scheduler,
        ISettingsStore settings,
        OperationCoordinator coordinator,
        IRefreshSession refreshSession,
        IBackgroundFetchService backgroundFetch,
        IRepositoryMetadataSnapshotCache metadata,
        IOperationTranscriptRecorder transcript)
    {
        _workspaceStore = workspaceStore;
        _state = state;
        _localization = localization;
        _dialogs = dialogs;
        _scanner = scanner;
        _commands = commands;
        _queries = queries;
        _scheduler = scheduler;
        _settings = settings;
        _coordinator = coordinator;
        _refreshSession = refreshSession;
        _backgroundFetch = backgroundFetch;
        _metadata = metadata;
        _transcript = transcript;

        Tree = new RangeObservableCollection<SidebarNodeViewModel>();
        // Both indexes use PathUtilities.PathComparer, so two path strings the comparer treats as
        // equal share one entry. The same comparer is used for the path lookups and deduplication
        // sets throughout this class.
        _byPath = new Dictionary<string, List<RepositoryStatusViewModel>>(PathUtilities.PathComparer);
        _pathToProjects = new Dictionary<string, List<ProjectNodeViewModel>>(PathUtilities.PathComparer);
        SelectedNodes = new ObservableCollection<SidebarNodeViewModel>();
        // The backing field is set directly, so the generated setter, its OnScopeChanged hook and
        // therefore ScopeChanged do not run during construction.
        _scope = RepositoryScope.Empty;
    }

    /// <summary>Raised when the resolved scope changes.</summary>
    public event EventHandler ScopeChanged;

    /// <summary>Raised when some row's batch-inclusion checkbox changes.</summary>
    public event EventHandler BatchInclusionChanged;

    /// <summary>Raised when a sidebar action has a process-wide status message.</summary>
    public event EventHandler<string> StatusMessageRequested;

    /// <summary>All repository rows across all projects (for listeners and discovery lookups).</summary>
    public IReadOnlyList<RepositoryStatusViewModel> AllRows() =>
        _byPath.Values.Where(rows => rows.Count > 0).Select(rows => rows[0]).ToList();

    /// <summary>
    /// Returns the live list of rows for a path, one per owning project, keyed by each row's
    /// RepositoryPath under PathComparer. The out value is null when the path is unknown.
    /// </summary>
    public bool TryGetRows(string repositoryPath, out List<RepositoryStatusViewModel> rows) =>
        _byPath.TryGetValue(repositoryPath, out rows);

    /// <summary>
    /// An unknown path gives a new empty list rather than null. A path shared by two projects gives
    /// both, in the order BuildTree met them.
    /// </summary>
    public IReadOnlyList<ProjectNodeViewModel> OwnerProjects(string repositoryPath) =>
        _pathToProjects.TryGetValue(repositoryPath, out List<ProjectNodeViewModel> owners)
            ? owners
            : new List<ProjectNodeViewModel>();

    public IEnumerable<string> RepositoryPaths => _byPath.Keys;

    /// <summary>
    /// Uses the first row's name, which belongs to the first project in workspace order that holds
    /// the path. A path with no rows falls back to the last segment of the path itself.
    /// </summary>
    public string FindDisplayName(string repositoryPath) =>
        _byPath.TryGetValue(repositoryPath, out List<RepositoryStatusViewModel> rows) && rows.Count > 0
            ? rows[0].DisplayName
            : PathUtilities.LeafName(repositoryPath);

    /// <summary>
    /// These count distinct repository paths, not rows, so a repository held by two projects counts
    /// once.
    /// </summary>
    public bool HasRepositories => _byPath.Count > 0;

    public int RepositoryCount => _byPath.Count;

    /// <summary>
    /// Computed on each read from RepositoryCount. BuildTree raises change notifications for it and
    /// the two counts above by hand, because all three are computed from _byPath rather than
    /// stored.
    /// </summary>
    public string RepositoryCountLabel =>
        _localization.Format("StatusRepositories", RepositoryCount);

    /// <summary>Selects the node with this id after the next rebuild.</summary>
    public void SelectAfterRebuild(string nodeId)
    {
        // RestoreSelection reads and clears this during the next BuildTree. It therefore applies
        // to one rebuild only, and it wins over the id of the currently selected node.
        _selectAfterRebuild = nodeId;
    }

    /// <summary>
    /// Rebuilds the typed tree from the workspace model, preserving expansion by node id.
    /// </summary>
    public void BuildTree()
    {
        // Capture the current expansion by node id first.
        Dictionary<string, bool> expandedById = EnumerateNodes()
            .ToDictionary(n => n.Id, n => n.IsExpanded);

        // The old rows are dropped below. Detaching their handler keeps a discarded row from still
        // raising BatchInclusionChanged through this view model.
        foreach (RepositoryStatusViewModel repoStatus in _byPath.Values.SelectMany(list => list))
        {
            repoStatus.BatchInclusionChanged -= OnRowBatchInclusionChanged;
        }

        // The tree and both indexes are cleared together so they stay in step. Every row in
        // _byPath and every owner in _pathToProjects will come from the tree built next.
        Tree.Clear();
        _byPath.Clear();
        _pathToProjects.Clear();

        // Project order in the workspace model sets the order of the roots. It also sets the order
        // in which a shared path collects its rows and owners.
        Workspace workspace = _workspaceStore.Current;

        List<SidebarNodeViewModel> roots = new(workspace.Projects.Count);
        foreach (Project project in workspace.Projects)
        {
            roots.Add(BuildProjectNode(project, expandedById));
        }

        Tree.AddRange(roots);
        OnPropertyChanged(nameof(RepositoryCount));
        OnPropertyChanged(nameof(RepositoryCountLabel));
        OnPropertyChanged(nameof(HasRepositories));

        // Selection is restored only after the indexes are full. The selected node is matched by
        // id against the new tree, and RestoreSelection ends with RecomputeScope, which reads the
        // new nodes.
        RestoreSelection();
    }

    /// <summary>
    /// Builds one project node with its repository subtree. A stored expansion state is reapplied
    /// only for ids that existed before the rebuild; new nodes keep the default their constructor
    /// gives.
    /// </summary>
    private ProjectNodeViewModel BuildProjectNode(Project project, Dictionary<string, bool> expandedById)
    {
        ProjectNodeViewModel projectNode = new(project, _localization, PersistProjectExpanded);
        if (expandedById.TryGetValue(project.Id, out bool expanded))
        {
            projectNode.IsExpanded = expanded;
        }

        // RepositoryPathNesting.BuildTree turns the project's flat repository list into nested
        // RepositoryTreeNode values. Each top-level node becomes a direct child, and
        // BuildRepositoryNode builds deeper ones recursively. The capacity below is the flat
        // count, an upper bound on top-level children.
        List<RepositoryTreeNode> tree = RepositoryPathNesting.BuildTree(project.Repositories);
        List<SidebarNodeViewModel> children = new(project.Repositories.Count);
        foreach (RepositoryTreeNode child in tree)
        {
            children.Add(BuildRepositoryNode(child, projectNode, expandedById));
        }

        projectNode.Children.AddRange(children);
        // Called after the children are attached, so the aggregate covers the complete subtree.
        projectNode.RefreshAggregate();
        return projectNode;
    }

    /// <summary>
    /// Recursively builds a repository node and registers its status row in both path indexes. A
    /// path held by two projects gets one row per project. For a path in projects P and Q, _byPath
    /// holds [row of P, row of Q] and _pathToProjects holds [P, Q].
    /// </summary>
    private RepositoryNodeViewModel BuildRepositoryNode(
        RepositoryTreeNode node,
        ProjectNodeViewModel projectNode,
        Dictionary<string, bool> expandedById)
    {
        RepositoryStatusViewModel status = new(node.Entry, projectNode.Project.Name, _localization);
        // Subscribed per row so a checkbox change on any row is forwarded as the sidebar's
        // BatchInclusionChanged. BuildTree detaches these handlers before it discards the rows.
        status.BatchInclusionChanged += OnRowBatchInclusionChanged;

        RepositoryNodeViewModel repoNode = new(status, projectNode, PersistRepositoryExpanded);
        if (expandedById.TryGetValue(repoNode.Id, out bool expanded))
        {
            repoNode.IsExpanded = expanded;
        }

        // The index key comes from the row's own RepositoryPath. Lookups by path elsewhere in this
        // class match against that value under PathComparer.
        if (!_byPath.TryGetValue(status.RepositoryPath, out List<RepositoryStatusViewModel> rows))
        {
            rows = new List<RepositoryStatusViewModel>();
            _byPath[status.RepositoryPath] = rows;
        }

        rows.Add(status);

        if (!_pathToProjects.TryGetValue(status.RepositoryPath, out List<ProjectNodeViewModel> owners))
        {
            owners = new List<ProjectNodeViewModel>();
            _pathToProjects[status.RepositoryPath] = owners;
        }

        owners.Add(projectNode);

        // Hydrate new rows immediately from the cached status so the scope preview and action
        // enable-state reflect reality without waiting for the next refresh.
        RepoStatusSnapshot cached = _state.TryGet(status.RepositoryPath);
        // Without a cached snapshot the row keeps the state its constructor gives until a refresh
        // applies one.
        if (cached is not null)
        {
            status.Apply(cached);
        }

        // Nested repositories are built depth first before being attached. Each one is registered
        // in the indexes right after its parent.
        List<SidebarNodeViewModel> children = new(node.Children.Count);
        foreach (RepositoryTreeNode child in node.Children)
        {
            children.Add(BuildRepositoryNode(child, projectNode, expandedById));
        }

        repoNode.Children.AddRange(children);
        return repoNode;
    }

    /// <summary>
    /// Passed to each project node as its expansion callback. The change goes through UpdateSoon,
    /// and the comparison leaves the model untouched when it already holds the value. An unknown
    /// project id is ignored.
    /// </summary>
    private void PersistProjectExpanded(string projectId, bool expanded)
    {
        _workspaceStore.UpdateSoon(workspace =>
        {
            Project project = workspace.FindProject(projectId);
            if (project is not null && project.IsExpanded != expanded)
            {
                project.IsExpanded = expanded;
            }
        });
    }

    /// <summary>
    /// The repository counterpart of PersistProjectExpanded. The entry is found by id in the flat
    /// repository list of its project, and a missing project or entry is ignored.
    /// </summary>
    private void PersistRepositoryExpanded(string projectId, string repositoryId, bool expanded)
    {
        _workspaceStore.UpdateSoon(workspace =>
        {
            Project project = workspace.FindProject(projectId);
            RepositoryEntry entry = project?.Repositories.FirstOrDefault(r => r.Id == repositoryId);
            if (entry is not null && entry.IsExpanded != expanded)
            {
                entry.IsExpanded = expanded;
            }
        });
    }

    /// <summary>Flat index of a repository inside its owning project.</summary>
    public int FlatRepositoryIndex(string projectId, string repositoryId)
    {
        // Returns the position in the project's flat Repositories list, not the position in the
        // nested tree. It returns -1 when either the project or the repository is not found.
        Project project = _workspaceStore.Current.FindProject(projectId);
        return project?.Repositories.FindIndex(entry => entry.Id == repositoryId) ?? -1;
    }

    private void RestoreSelection()
    {
        // The old SelectedNode still belongs to the discarded tree, so only its id is used to find
        // the matching node in the new one.
        string previous = _selectAfterRebuild ?? SelectedNode?.Id;
        _selectAfterRebuild = null;

        // If there is no stored target, or the target id is absent from the new tree (for example
        // a removed repository), node stays null and the fallbacks below apply.
        SidebarNodeViewModel node = previous is null
            ? null
            : EnumerateNodes().FirstOrDefault(n => n.Id == previous);

        // Setting SelectedNode and SelectedNodes would otherwise recompute the scope partway
        // through, via OnSelectedNodeChanged or OnSelectionChanged. The flag makes both return
        // early, and the finally block clears it even if a setter throws.
        _suppressSelectionSync = true;
        try
        {
            // Fallback order is the matched node, then the first project in pre-order, then the
            // first root. The result is null only when the tree is empty.
            SelectedNode = node ??
                EnumerateNodes().FirstOrDefault(n => n.Kind == SidebarNodeKind.Project) ??
                Tree.FirstOrDefault();

            // After a rebuild the multi-selection is reduced to the single restored node, or
            // emptied when there is none.
            SelectedNodes.Clear();
            if (SelectedNode is not null)
            {
                SelectedNodes.Add(SelectedNode);
            }
        }
        finally
        {
            _suppressSelectionSync = false;
        }

        // One recompute runs after both selection values are final, so ScopeChanged is raised for
        // the finished selection.
        RecomputeScope();
    }

    /// <summary>Pre-order walk of every node in the tree (projects and repositories).</summary>
    public IEnumerable<SidebarNodeViewModel> EnumerateNodes()
    {
        // A lazy pre-order walk: each root is yielded before its descendants. FirstOrDefault over
        // it therefore finds the earliest, topmost match.
        foreach (SidebarNodeViewModel root in Tree)
        {
            foreach (SidebarNodeViewModel node in EnumerateSubtree(root))
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Yields the node, then each child's subtree in child order. The recursion depth equals the
    /// depth of the tree.
    /// </summary>
    internal static IEnumerable<SidebarNodeViewModel> EnumerateSubtree(SidebarNodeViewModel node)
    {
        yield return node;

        foreach (SidebarNodeViewModel child in node.Children)
        {
            foreach (SidebarNodeViewModel nested in EnumerateSubtree(child))
            {
                yield return nested;
            }
        }
    }

    [RelayCommand]
    private void CollapseAll() => SetAllNodeExpansion(false);

    [RelayCommand]
    private void ExpandAll() => SetAllNodeExpansion(true);

    /// <summary>Expand or collapse every project and repository node.</summary>
    private void SetAllNodeExpansion(bool expanded)
    {
        // Sets IsExpanded on every node, projects and repositories alike, in pre-order.
        foreach (SidebarNodeViewModel node in EnumerateNodes())
        {
            node.IsExpanded = expanded;
        }
    }

    /// <summary>
    /// Entry point for the view's multi-selection. The incoming list replaces SelectedNodes
    /// entirely and the scope is recomputed once. Calls made while a rebuild restores the selection
    /// are ignored.
    /// </summary>
    public void OnSelectionChanged(IReadOnlyList<SidebarNodeViewModel> selection)
    {
        if (_suppressSelectionSync)
        {
            return;
        }

        SelectedNodes.Clear();
        foreach (SidebarNodeViewModel node in selection)
        {
            SelectedNodes.Add(node);
        }

        RecomputeScope();
    }

    /// <summary>
    /// Recomputes the repository scope: the union of repositories of the selected nodes,
    /// deduplicated.
    /// </summary>
    private void RecomputeScope()
    {
        // SelectedNodes wins when it has entries; otherwise the single SelectedNode, if any, is
        // used. An empty selection gives an empty repository list and a null project and primary.
        List<SidebarNodeViewModel> selected = SelectedNodes.Count > 0
            ? SelectedNodes.ToList()
            : SelectedNode is null
                ? new List<SidebarNodeViewModel>()
                : new List<SidebarNodeViewModel> { SelectedNode };

        RepositoryStatusViewModel primary = null;
        // A primary repository exists only when the selection is exactly one repository node. One
        // project node, or two repository nodes, leaves it null.
        if (selected.Count == 1 && selected[0] is RepositoryNodeViewModel single)
        {
            primary = single.Status;
        }

        // Distinct drops a row reached through more than one selected node. Selecting a project
        // together with one of its repositories yields that repository's row once.
        List<RepositoryStatusViewModel> repositories = selected
            .SelectMany(node => node.Repositories)
            .Select(node => node.Status)
            .Distinct()
            .ToList();

        // Each selected node maps to the project it is or belongs to, and Scope.Project is set
        // only when all of them map to one project. Repositories A in P and B in Q give [P, Q] and
        // a null project. P plus its own repository A gives [P].
        List<ProjectNodeViewModel> projects = selected
            .SelectMany<SidebarNodeViewModel, ProjectNodeViewModel>(node => node switch
            {
                ProjectNodeViewModel project => [project],
                RepositoryNodeViewModel repository => [repository.ProjectNode],
                _ => []
            })
            .Distinct()
            .ToList();

        // IsProjectSelection is true when any selected node is a project node, even when it is
        // mixed with repository nodes.
        Scope = new RepositoryScope
        {
            Repositories = repositories,
            Project = projects.Count == 1 ? projects[0] : null,
            IsProjectSelection = selected.Any(n => n is ProjectNodeViewModel),
            PrimaryRepository = primary
        };
    }

    /// <summary>
    /// The generated hook for SelectedNode. It is skipped while RestoreSelection runs, because that
    /// method recomputes once at its end.
    /// </summary>
    partial void OnSelectedNodeChanged(SidebarNodeViewModel value)
    {
        if (_suppressSelectionSync)
        {
            return;
        }

        RecomputeScope();
    }

    partial void OnScopeChanged(RepositoryScope value)
    {
        ScopeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forwards any row's change as a sidebar event whose sender is this view model. Listeners
    /// therefore need not subscribe to the individual rows that BuildTree replaces.
    /// </summary>
    private void OnRowBatchInclusionChanged(object sender, EventArgs e)
    {
        BatchInclusionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Selects the node representing a repository.
    /// </summary>
    public void SelectRepository(RepositoryStatusViewModel repository)
    {
        // Matching by reference finds the node for a row of the current tree. The path fallback
        // covers a row from an earlier tree, or another project's row for a shared path, and
        // selects the first match in pre-order.
        RepositoryNodeViewModel node = EnumerateNodes()
            .OfType<RepositoryNodeViewModel>()
            .FirstOrDefault(n => ReferenceEquals(n.Status, repository));

        node ??= EnumerateNodes()
            .OfType<RepositoryNodeViewModel>()
            .FirstOrDefault(n => PathUtilities.PathComparer.Equals(n.Status.RepositoryPath, repository.RepositoryPath));

        // An unknown repository leaves both the selection and the scope unchanged.
        if (node is null)
        {
            return;
        }

        // Ancestors are expanded before the selection changes so the selected node is visible.
        RevealAncestors(node);

        // The multi-selection is set before SelectedNode. The recompute triggered by the
        // SelectedNode setter therefore already sees the single-node selection.
        SelectedNodes.Clear();
        SelectedNodes.Add(node);
        SelectedNode = node;
        RecomputeScope();
    }

    /// <summary>
    /// Expands all ancestors of the target node so a selection lands on a visible node rather than
    /// on a collapsed branch.
    /// </summary>
    private void RevealAncestors(SidebarNodeViewModel target)
    {
        // The stack holds the path from the current root to the node being visited. One stack
        // serves all roots because every failed branch pops what it pushed.
        Stack<SidebarNodeViewModel> path = new();
        foreach (SidebarNodeViewModel root in Tree)
        {
            if (RevealDepthFirst(root, target, path))
            {
                return;
            }
        }
    }

    private bool RevealDepthFirst(SidebarNodeViewModel node, SidebarNodeViewModel target, Stack<SidebarNodeViewModel> path)
    {
        path.Push(node);

        // On a hit, the target itself is popped without being expanded, and every remaining entry
        // (its ancestors) is expanded. For P > A > B with target B, the stack [P, A, B] loses B,
        // then A and P are expanded.
        if (ReferenceEquals(node, target))
        {
            path.Pop();
            while (path.Count > 0)
            {
                path.Pop().IsExpanded = true;
            }

            return true;
        }

        foreach (SidebarNodeViewModel child in node.Children)
        {
            if (RevealDepthFirst(child, target, path))
            {
                return true;
            }
        }

        // A miss pops this node, so the stack again holds only the ancestors of the next sibling.
        path.Pop();
        return false;
    }

    [RelayCommand]
    private async Task NewProjectAsync()
    {
        // A null result means the prompt was cancelled. Validate returns the label text as the
        // error for blank input and null otherwise.
        string name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = _localization.Get("MenuNewProject"),
            Label = _localization.Get("ProjectName"),
            InitialValue = _localization.Get("NewProjectDefaultName"),
            Validate = value => string.IsNullOrWhiteSpace(value) ? _localization.Get("ProjectName") : null
        });

        if (name is null)
        {
            return;
        }

        // The new project's id is known before the rebuild, so it is queued as the selection
        // target and wins over whatever was selected.
        Project project = CreateProjectInWorkspace(name);

        // Select the new project whatever the prior selection was.
        SelectAfterRebuild(project.Id);
        BuildTree();
    }

    [RelayCommand]
    private async Task AddRepositoryAsync(SidebarNodeViewModel targetNode)
    {
        // A repository node resolves to its owning project. With no usable node, project is null
        // and AddDiscovered creates a project with an automatic name.
        ProjectNodeViewModel project = ResolveTargetProject(targetNode);

        // The normalised paths already in the target project are passed to Inspect so it can mark
        // a folder as already tracked. With no target project the set is empty.
        HashSet<string> existing = project is null
            ? new HashSet<string>(PathUtilities.PathComparer)
            : new HashSet<string>(project.Repositories.Select(r => PathUtilities.Normalize(r.Entry.Path)),
                PathUtilities.PathComparer);

        string folder = await _dialogs.PickFolderAsync(_localization.Get("MenuAddRepository"));
        if (folder is null)
        {
            return;
        }

        DiscoveredRepository discovered = _scanner.Inspect(folder, existing);
        // A null inspection result is shown as a "not a repository" error. An already tracked
        // folder gets a plain, non-error message.
        if (discovered is null)
        {
            await _dialogs.ShowMessageAsync(
                _localization.Get("MenuAddRepository"),
                _localization.Format("ErrorPathNotRepository", folder),
                isError: true);
            return;
        }

        if (discovered.AlreadyTracked)
        {
            await _dialogs.ShowMessageAsync(
                _localization.Get("MenuAddRepository"),
                _localization.Format("ErrorAlreadyAdded", folder));
            return;
        }

        // The collection expression wraps the single result in a list for AddDiscovered.
        AddDiscovered(project, [discovered]);
    }

    /// <summary>
    /// Adds repositories/folders dropped onto the sidebar to the target project, creating a project
    /// when none is selected. Folders that are not repositories themselves are scanned with the
    /// scan dialog after confirmation.
    /// </summary>
    public async Task HandleDroppedFoldersAsync(IReadOnlyList<string> folders)
    {
        // A drop has no target node, so the current selection decides the project.
        ProjectNodeViewModel project = ResolveTargetProject();
        HashSet<string> existing = project is null
            ? new HashSet<string>(PathUtilities.PathComparer)
            : new HashSet<string>(project.Repositories.Select(r => PathUtilities.Normalize(r.Entry.Path)),
                PathUtilities.PathComparer);

        List<DiscoveredRepository> addableRepositories = [];
        List<string> scanRoots = [];

        // Duplicate folders in the drop are removed under PathComparer. Each addable repository's
        // normalised path is added to existing at once, so a later folder that resolves to the
        // same path is inspected against it.
        foreach (string folder in folders.Distinct(PathUtilities.PathComparer))
        {
            DiscoveredRepository discovered = _scanner.Inspect(folder, existing);
            if (discovered is { AlreadyTracked: false })
            {
                addableRepositories.Add(discovered);
                existing.Add(PathUtilities.Normalize(discovered.Path));
            }
            else if (discovered is null)
            {
                // Folders that are not repositories are kept for an optional scan after the direct
                // additions.
                scanRoots.Add(folder);
            }

            // Folders that are already tracked are simply skipped.
        }

        int addedCount = 0;

        // Direct additions come first and are counted by the change in the project's repository
        // count. When no project existed, before is 0 and the created project's count is added.
        // project is replaced by the rebuilt node, so later scans prefer it.
        if (addableRepositories.Count > 0)
        {
            int before = project?.Repositories.Count() ?? 0;
            project = AddDiscovered(project, addableRepositories);
            addedCount += (project?.Repositories.Count() ?? 0) - before;
        }

        // Each non-repository folder is confirmed separately; declining skips only that folder.
        foreach (string scanRoot in scanRoots)
        {
            if (!await _dialogs.ConfirmAsync(new ConfirmRequest
                {
                    Title = _localization.Get("MenuAddRepository"),
                    Message = _localization.Format("SidebarDropScanPrompt", scanRoot),
                    ConfirmLabel = _localization.Get("SidebarDropScanConfirm")
                }))
            {
                continue;
            }

            // The scan dialog starts at the dropped folder and prefers the project chosen so far,
            // which may be one created by the direct additions above.
            ScanDialogViewModel vm = new(
                _scanner,
                _dialogs,
                _settings.Current.Scan,
                project?.Repositories.Select(r => r.Entry.Path) ?? [],
                initialRoot: scanRoot,
                projects: _workspaceStore.Current.Projects,
                preferredProjectId: project?.Project.Id,
                localization: _localization);

            ScanDialogResult outcome = await _dialogs.ShowAsync(vm);
            if (outcome?.Repositories is { Count: > 0 })
            {
                // The scan result may name a different project or none. Counting uses that target,
                // and a null target yields a new project named by NewProjectName or an automatic
                // name.
                ProjectNodeViewModel targetProject = ResolveProjectNode(outcome.TargetProjectId);
                int before = targetProject?.Repositories.Count() ?? 0;
                project = AddDiscovered(targetProject, outcome.Repositories, outcome.NewProjectName);
                addedCount += (project?.Repositories.Count() ?? 0) - before;
            }
        }

        // The summary appears only when at least one repository was actually added across both
        // paths. Nothing is shown when, for example, everything was already tracked.
        if (addedCount > 0)
        {
            await _dialogs.ShowMessageAsync(
                _localization.Get("MenuAddRepository"),
                _localization.Format("SidebarDropAdded", addedCount));
        }
    }

    [RelayCommand]
    private async Task ScanFolderAsync(SidebarNodeViewModel targetNode)
    {
        // Known paths come from the resolved project even for a repository node. The dialog's
        // preferred project, however, is set only when the target node itself is a project node.
        ProjectNodeViewModel project = ResolveTargetProject(targetNode);
        ProjectNodeViewModel targetProject = targetNode as ProjectNodeViewModel;

        ScanDialogViewModel vm = new(
            _scanner,
            _dialogs,
            _settings.Current.Scan,
            project?.Repositories.Select(r => r.Entry.Path) ?? [],
            initialRoot: null,
            projects: _workspaceStore.Current.Projects,
            preferredProjectId: targetProject?.Project.Id,
            localization: _localization);

        ScanDialogResult outcome = await _dialogs.ShowAsync(vm);
        // A cancelled dialog or an empty result adds nothing. A null TargetProjectId makes
        // AddDiscovered create a project.
        if (outcome?.Repositories is { Count: > 0 })
        {
            AddDiscovered(ResolveProjectNode(outcome.TargetProjectId), outcome.Repositories, outcome.NewProjectName);
        }
    }

    [RelayCommand]
    private async Task CloneAsync()
    {
        // Default to the selected project, else the first project.
        ProjectNodeViewModel project = ResolveDefaultProject();

        // canAddToProject reflects whether a default project exists at the moment the dialog
        // opens.
        CloneDialogViewModel vm = new(
            _dialogs,
            initialTargetDirectory: string.Empty,
            canAddToProject: project is not null,
            localization: _localization);

        CloneDialogResult outcome = await _dialogs.ShowAsync(vm);

        // This also covers a cancelled dialog (null outcome), so outcome is non-null from here on.
        if (outcome?.Requests is not { Count: > 0 } requests)
        {
            return;
        }

        // Filled inside the coordinator callback with the target directories of successful clones
        // only, and read after RunAsync returns.
        List<string> cloned = [];

        await _coordinator.RunAsync(
            _localization.Get("CloneRun"),
            requests.Count,
            async (progress, token) =>
            {
                List<BatchItemUpdate> items = [];
                // Clones run one after another in request order. Each runs under its own
                // transcript scope, disposed at the end of its iteration. A failed clone is
                // reported and the loop moves on to the next request.
                foreach (CloneRequest request in requests)
                {
                    BatchTarget target = new()
                    {
                        RepositoryPath = request.TargetDirectory,
                        RepositoryName = Path.GetFileName(request.TargetDirectory)
                    };
                    using IDisposable runScope = _transcript.BeginRepositoryRun(target);
                    GitCommandResult result = await _commands.CloneAsync(request, token);
                    if (result.Succeeded)
                    {
                        cloned.Add(request.TargetDirectory);
                    }

                    // Each result is reported as progress and kept for the summary. Failures carry
                    // FailureSummary; successes carry no message.
                    BatchItemUpdate item = new()
                    {
                        Target = target,
                        State = result.Succeeded ? RepositoryOperationState.Success : RepositoryOperationState.Failed,
                        Message = result.Succeeded ? null : result.FailureSummary,
                        CommandLine = result.CommandLine,
                        ExitCode = result.ExitCode,
                        Duration = result.Duration
                    };

                    progress.Report(item);
                    items.Add(item);
                }

                // Per-item durations stay on the items; the summary's own duration is left at
                // zero.
                return new BatchSummary
                {
                    OperationName = _localization.Get("CloneRun"),
                    Items = items.ToImmutableArray(),
                    Duration = TimeSpan.Zero
                };
            },
            showSummary: true);

        // Only successful clones are added. If no project existed when the dialog opened,
        // EnsureTargetProjectAsync prompts for a new one, and a cancelled prompt adds nothing.
        if (outcome.AddToProject && cloned.Count > 0)
        {
            project ??= await EnsureTargetProjectAsync(_localization.Get("MenuCloneRepository"));
            if (project is null)
            {
                return;
            }

            HashSet<string> existing = new(project.Repositories.Select(r => PathUtilities.Normalize(r.Entry.Path)),
                PathUtilities.PathComparer);

            // Paths that Inspect does not recognise as repositories are dropped. Already tracked
            // ones pass through here, but AddDiscovered skips paths the target already holds.
            List<DiscoveredRepository> discovered = cloned
                .Select(path => _scanner.Inspect(path, existing))
                .Where(d => d is not null)
                .ToList();

            if (discovered.Count > 0)
            {
                AddDiscovered(project, discovered);
            }
        }
    }

    [RelayCommand]
    private async Task InitRepositoryAsync()
    {
        // Project choices for the dialog as (id, name) pairs, grouped by id so each project
        // appears once, in tree order.
        List<(string, string)> projects = EnumerateNodes().OfType<ProjectNodeViewModel>()
            .GroupBy(node => node.Project.Id)
            .Select(group => (group.Key, group.First().Project.Name))
            .ToList();

        string defaultProjectId = ResolveDefaultProject()?.Project.Id;

        // The suggested folder is the first repository of the current scope, else any known
        // repository path, else null.
        string defaultFolder = Scope.Repositories.Count > 0 ? Scope.Repositories[0].RepositoryPath : null;
        defaultFolder ??= RepositoryPaths.FirstOrDefault();

        InitRepositoryDialogViewModel vm = new(
            _dialogs,
            _metadata,
            _scheduler,
            _queries,
            projects: projects,
            defaultProjectId: defaultProjectId,
            existingPath: defaultFolder,
            localization: _localization);

        InitRepositoryResult result = await _dialogs.ShowAsync(vm);
        if (result is null)
        {
            return;
        }

        // Records only whether git init succeeded. Later steps may still fail and are reported
        // through the summary item.
        bool initialized = false;
        BatchSummary summary = await _coordinator.RunAsync(
            _localization.Get("MenuInitRepository"),
            1,
            async (progress, token) =>
            {
                BatchTarget target = new()
                {
                    RepositoryPath = result.Directory,
                    RepositoryName = PathUtilities.LeafName(result.Directory)
                };

                using IDisposable runScope = _transcript.BeginRepositoryRun(target);

                // CreateDirectory also succeeds when the directory already exists, so an existing
                // folder can be initialised.
                Directory.CreateDirectory(result.Directory);
                GitCommandResult outcome = await _commands.InitAsync(result.Directory, result.InitialBranch, result.Bare, token);
                initialized = outcome.Succeeded;

                // The .gitignore is written only after a successful init, from
                // GitDefaults.GitIgnoreLines joined with the platform line ending.
                if (outcome.Succeeded && result.WriteGitIgnore)
                {
                    string ignoreContent = string.Join(Environment.NewLine, GitDefaults.GitIgnoreLines);
                    await File.WriteAllTextAsync(Path.Combine(result.Directory, ".gitignore"), ignoreContent, token);
                }

                // outcome is reassigned at each step, so the reported item describes the last step
                // that ran. If init succeeds but staging fails, the item is Failed with the
                // staging error while initialized stays true. AllowEmpty lets the commit proceed
                // even when nothing was staged.
                if (outcome.Succeeded && result.CreateInitialCommit)
                {
                    outcome = await _commands.StageAllAsync(result.Directory, token);
                    if (outcome.Succeeded)
                    {
                        outcome = await _commands.CommitAsync(
                            result.Directory,
                            new CommitRequest { Message = "Initial commit", AllowEmpty = true },
                            token);
                    }
                }

                BatchItemUpdate item = new()
                {
                    Target = target,
                    State = outcome.Succeeded ? RepositoryOperationState.Success : RepositoryOperationState.Failed,
                    Message = outcome.Succeeded ? null : outcome.FailureSummary,
                    CommandLine = outcome.CommandLine,
                    ExitCode = outcome.ExitCode,
                    Duration = outcome.Duration
                };

                progress.Report(item);
                // A single-item summary whose duration is that of the last step run, not the whole
                // sequence.
                return new BatchSummary
                {
                    OperationName = _localization.Get("MenuInitRepository"),
                    Items = [item],
                    Duration = outcome.Duration
                };
            },
            showSummary: true);

        // A failed init reports the first item's message, or the generic error text when there is
        // no summary or message.
        if (!initialized)
        {
            string detail = summary?.Items.FirstOrDefault()?.Message ?? _localization.Get("Error");
            StatusMessageRequested?.Invoke(this, _localization.Format("InitFailed", detail));
            return;
        }

        // Init succeeded, but later steps may not have. A summary with problems reports the first
        // failed item's message; otherwise the success text is shown.
        StatusMessageRequested?.Invoke(
            this,
            summary is null || summary.HasProblems
                ? _localization.Format("InitFailed", summary?.Items.FirstOrDefault(item => item.State == RepositoryOperationState.Failed)?.Message ?? _localization.Get("Error"))
                : _localization.Get("InitSuccess"));

        // The directory is added only when the dialog named a project that still has a node; an
        // empty id leaves it outside the workspace. It is added even when staging or the commit
        // failed after init.
        string projectId = result.ProjectId;
        if (!string.IsNullOrEmpty(projectId))
        {
            ProjectNodeViewModel project = EnumerateNodes()
                .OfType<ProjectNodeViewModel>()
                .FirstOrDefault(node => node.Project.Id == projectId);
            if (project is not null)
            {
                HashSet<string> existing = new(project.Repositories.Select(r => PathUtilities.Normalize(r.Entry.Path)),
                    PathUtilities.PathComparer);
                DiscoveredRepository discovered = _scanner.Inspect(result.Directory, existing);
                if (discovered is { AlreadyTracked: false })
                {
                    AddDiscovered(project, [discovered]);
                }
            }
        }
    }

    /// <summary>
    /// Adds a single path directly; never prompts.
    /// </summary>
    public void AddRepositoryPath(string path)
    {
        // Works like the add command but without dialogs. A path that is not a repository, or is
        // already tracked in the target project, is ignored silently.
        ProjectNodeViewModel project = ResolveTargetProject();

        HashSet<string> existing = project is null
            ? new HashSet<string>(PathUtilities.PathComparer)
            : new HashSet<string>(project.Repositories.Select(r => PathUtilities.Normalize(r.Entry.Path)),
                PathUtilities.PathComparer);

        DiscoveredRepository discovered = _scanner.Inspect(path, existing);
        if (discovered is not null && !discovered.AlreadyTracked)
        {
            AddDiscovered(project, [discovered]);
        }
    }

    /// <summary>
    /// A null id maps to null, which AddDiscovered treats as a request to create a new project.
    /// </summary>
    private ProjectNodeViewModel ResolveProjectNode(string projectId)
    {
        return projectId is null
            ? null
            : EnumerateNodes().OfType<ProjectNodeViewModel>().FirstOrDefault(node => node.Project.Id == projectId);
    }

    /// <summary>
    /// Adds discovered repositories to the target project in the workspace model, creating a
    /// project (with the given or an automatic name) when none is given, then rebuilds the tree
    /// and refreshes the added repositories.
    /// </summary>
    private ProjectNodeViewModel AddDiscovered(
        ProjectNodeViewModel project,
        IReadOnlyList<DiscoveredRepository> discovered,
        string createAsName = null)
    {
        // An empty list returns the given node unchanged, without touching the store or
        // rebuilding.
        if (discovered.Count == 0)
        {
            return project;
        }

        // Only the id is carried into the update, and the target is looked up there, so the
        // callback works on the store's own Project. An id no longer in the workspace is treated
        // like no project.
        string requestedProjectId = project?.Project.Id;
        string targetProjectId = null;
        int addedCount = 0;
        bool createdProject = false;
        List<string> addedPaths = [];

        // The locals above are written inside this callback and read right after Update returns.
        // This method therefore relies on the callback having run by then.
        _workspaceStore.Update(workspace =>
        {
            Project target = requestedProjectId is null ? null : workspace.FindProject(requestedProjectId);
            HashSet<string> existing = target is null
                ? new HashSet<string>(PathUtilities.PathComparer)
                : new HashSet<string>(target.Repositories.Select(r => PathUtilities.Normalize(r.Path)),
                    PathUtilities.PathComparer);

            // Paths are normalised and deduplicated against the target project.
            List<(string Path, DiscoveredRepository Discovered)> toAdd = [];
            foreach (DiscoveredRepository repository in discovered)
            {
                string path = PathUtilities.Normalize(repository.Path);
                // A path that normalises to an empty string is skipped. existing.Add returning
                // false catches both paths already in the target and duplicates within this batch.
                if (path.Length == 0)
                {
                    continue;
                }

                if (!existing.Add(path))
                {
                    continue;
                }

                toAdd.Add((path, repository));
            }

            // With nothing new to add, this returns before creating a project, so a batch of only
            // duplicates never leaves an empty project behind.
            if (toAdd.Count == 0)
            {
                return;
            }

            if (target is null)
            {
                // The entered name is trimmed. A null or blank name falls back to
                // AllocateAutomaticProjectName, which is evaluated against the workspace inside
                // the update.
                string enteredName = createAsName?.Trim();
                target = new Project
                {
                    Name = !string.IsNullOrEmpty(enteredName) ? enteredName : AllocateAutomaticProjectName(workspace)
                };
                workspace.Projects.Add(target);
                createdProject = true;
            }

            foreach ((string path, DiscoveredRepository repository) in toAdd)
            {
                // Entries take the normalised path and the discovered name as display name. They
                // are appended in discovery order after the project's existing repositories.
                target.Repositories.Add(new RepositoryEntry
                {
                    Path = path,
                    DisplayName = repository.Name
                });
            }

            addedPaths.AddRange(toAdd.Select(p => p.Path));
            targetProjectId = target.Id;
            addedCount = toAdd.Count;
        });

        // Either value unset means the callback added nothing.
        if (addedCount == 0 || targetProjectId is null)
        {
            return project;
        }

        // Select the new project if one was created.
        if (createdProject)
        {
            // Only a newly created project takes the selection. Adding to an existing project
            // keeps the current selection through the rebuild.
            SelectAfterRebuild(targetProjectId);
        }

        BuildTree();

        // The node is looked up in the rebuilt tree. The node passed in belongs to the discarded
        // tree, so callers continue with the returned node.
        ProjectNodeViewModel targetNode = EnumerateNodes().OfType<ProjectNodeViewModel>()
            .FirstOrDefault(node => node.Project.Id == targetProjectId);

        // The refresh starts after the rebuild because it looks rows up in the new _byPath.
        RefreshAddedRepositories(addedPaths);
        return targetNode;
    }

    private void RefreshAddedRepositories(IReadOnlyList<string> addedPaths)
    {
        // A path held by several projects has one row per project; DistinctBy keeps one per path
        // so each repository is refreshed once. Paths with no rows are skipped.
        List<RepositoryStatusViewModel> rows = addedPaths
            .SelectMany(path => TryGetRows(path, out List<RepositoryStatusViewModel> matching)
                ? matching
                : new List<RepositoryStatusViewModel>())
            .DistinctBy(repository => repository.RepositoryPath, PathUtilities.PathComparer)
            .ToList();

        if (rows.Count > 0)
        {
            // The refresh is started without awaiting, so the add returns before it finishes.
            _ = RefreshAddedWithProgressAsync(rows);
        }
    }

    private async Task RefreshAddedWithProgressAsync(IReadOnlyList<RepositoryStatusViewModel> rows)
    {
        await _refreshSession.RunAsync(RefreshSessionKind.Import, rows);
    }

    /// <summary>
    /// Picks an unused automatic project name: the localised default name, else its localised
    /// numbered variant with an incrementing suffix.
    /// </summary>
    private string AllocateAutomaticProjectName(Workspace workspace)
    {
        // A blank localised name falls back to the literal "Project".
        string baseName = _localization.Get("NewProjectDefaultName").Trim();
        if (baseName.Length == 0)
        {
            baseName = "Project";
        }

        // Existing names are compared trimmed and case-insensitively, so a base name "Project"
        // counts as taken by an existing "project ".
        HashSet<string> used = new(workspace.Projects.Select(project => project.Name.Trim()),
            StringComparer.OrdinalIgnoreCase);

        if (used.Add(baseName))
        {
            return baseName;
        }

        // Suffixes start at 2 and count up until the localised numbered format gives a non-blank,
        // unused name. If the base name and the suffix-2 variant are both taken, the suffix-3
        // variant is returned.
        for (int suffix = 2;; suffix++)
        {
            string numbered = _localization.Format("NewProjectNumberedFormat", baseName, suffix).Trim();
            if (numbered.Length > 0 && used.Add(numbered))
            {
                return numbered;
            }
        }
    }

    private async Task<ProjectNodeViewModel> EnsureTargetProjectAsync(string operationTitle)
    {
        // A selected project or repository, else the first project, is used without prompting. The
        // prompt appears only when the workspace has no projects.
        ProjectNodeViewModel selectedProject = ResolveDefaultProject();
        if (selectedProject is not null)
        {
            return selectedProject;
        }

        string name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = operationTitle,
            Label = _localization.Get("ProjectName"),
            Hint = _localization.Get("NeedProjectBeforeRepositories"),
            InitialValue = _localization.Get("NewProjectDefaultName"),
            Validate = value => string.IsNullOrWhiteSpace(value) ? _localization.Get("ProjectName") : null
        });

        // Cancelling returns null and creates nothing.
        if (name is null)
        {
            return null;
        }

        // The new project is queued for selection, the tree is rebuilt, and the project's rebuilt
        // node is returned.
        Project created = CreateProjectInWorkspace(name);
        SelectAfterRebuild(created.Id);
        BuildTree();

        return EnumerateNodes().OfType<ProjectNodeViewModel>()
            .FirstOrDefault(node => node.Project.Id == created.Id);
    }

    private Project CreateProjectInWorkspace(string name)
    {
        // The Project instance is built outside the update callback so the caller can read its Id
        // after Update, for example for SelectAfterRebuild.
        Project project = new() { Name = name.Trim() };
        _workspaceStore.Update(workspace => workspace.Projects.Add(project));
        return project;
    }

    /// <summary>
    /// Moves a project to a new position in the workspace model (drag-and-drop reordering).
    /// </summary>
    public bool ReorderProject(string projectId, int insertIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);

        // fromIndex is -1 for an unknown id, and CollectionReorder.WouldChange decides whether the
        // move changes anything. insertIndex may equal the project count, which places the project
        // at the end, but may not exceed it.
        int fromIndex = _workspaceStore.Current.Projects.FindIndex(project => project.Id == projectId);
        if (!CollectionReorder.WouldChange(fromIndex, insertIndex) ||
            insertIndex > _workspaceStore.Current.Projects.Count)
        {
            return false;
        }

        _workspaceStore.UpdateSoon(workspace =>
        {
            // The index is looked up again inside the callback, on the workspace instance the
            // store passes in.
            int currentIndex = workspace.Projects.FindIndex(project => project.Id == projectId);
            CollectionReorder.Move(workspace.Projects, currentIndex, insertIndex);
        });

        // The moved project keeps the selection after the rebuild.
        SelectAfterRebuild(projectId);
        BuildTree();
        return true;
    }

    /// <summary>
    /// Reorders a repository inside one project in the workspace model. The caller supplies
    /// the insertion index computed by the UI's drop geometry.
    /// </summary>
    public bool ReorderRepository(string projectId, string repositoryId, int insertIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryId);

        // A missing project refuses the move. The index is taken in the project's flat repository
        // list, the same list FlatRepositoryIndex reports on.
        Project project = _workspaceStore.Current.FindProject(projectId);
        if (project is null)
        {
            return false;
        }

        int fromIndex = project.Repositories.FindIndex(entry => entry.Id == repositoryId);
        if (!CollectionReorder.WouldChange(fromIndex, insertIndex) || insertIndex > project.Repositories.Count)
        {
            return false;
        }

        _workspaceStore.UpdateSoon(workspace =>
        {
            // The project is looked up again inside the callback; if it is gone by then, nothing
            // moves.
            Project store = workspace.FindProject(projectId);
            if (store is null)
            {
                return;
            }

            int currentIndex = store.Repositories.FindIndex(entry => entry.Id == repositoryId);
            CollectionReorder.Move(store.Repositories, currentIndex, insertIndex);
        });

        // The repository's id is queued as the selection target for the rebuild.
        SelectAfterRebuild(repositoryId);
        BuildTree();
        return true;
    }

    [RelayCommand]
    private void CheckAllInBatch(ProjectNodeViewModel project)
    {
        if (project is null)
        {
            return;
        }

        // Sets the flag on every repository row under the project; a null project is ignored. Each
        // row carries the handler attached in BuildRepositoryNode, which forwards its
        // BatchInclusionChanged as the sidebar event.
        foreach (RepositoryNodeViewModel repository in project.Repositories)
        {
            repository.Status.IsIncludedInBatch = true;
        }
    }

    [RelayCommand]
    private void UncheckAllInBatch(ProjectNodeViewModel project)
    {
        if (project is null)
        {
            return;
        }

        // The counterpart of CheckAllInBatch, clearing the flag on the same rows.
        foreach (RepositoryNodeViewModel repository in project.Repositories)
        {
            repository.Status.IsIncludedInBatch = false;
        }
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync(SidebarNodeViewModel node)
    {
        // Without an explicit node the focused node is removed; with neither, nothing happens.
        node ??= SelectedNode;
        if (node is null)
        {
            return;
        }

        // The confirmation lists the display names of every repository the node reports, so
        // removing a project shows all of its repositories.
        bool confirmed = await _dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = _localization.Get(node.Kind == SidebarNodeKind.Project ? "RemoveProject" : "RemoveFromProject"),
            Message = _localization.Format(
                node.Kind == SidebarNodeKind.Project ? "RemoveProjectConfirm" : "RemoveRepositoryConfirm",
                node.Name),
            AffectedRepositories = new List<string>(node.Repositories.Select(r => r.Status.DisplayName)),
            ConfirmLabel = _localization.Get("Remove"),
            IsDestructive = true
        });

        if (!confirmed)
        {
            return;
        }

        // Pre-collect repository paths from the selected subtree before updating the model, then
        // purge exactly those paths after the model update.
        List<string> removedPaths = new(node.Repositories.Select(r => r.Status.RepositoryPath));

        _workspaceStore.Update(workspace =>
        {
            // A project is removed by id together with its entries. For a repository node, every
            // entry whose id appears in its Repositories is removed from the owning project.
            if (node is ProjectNodeViewModel projectNode)
            {
                workspace.Projects.RemoveAll(p => p.Id == projectNode.Project.Id);
            }
            else if (node is RepositoryNodeViewModel repositoryNode)
            {
                Project project = workspace.FindProject(repositoryNode.ProjectNode.Project.Id);
                if (project is not null)
                {
                    HashSet<string> subtreeIds = repositoryNode.Repositories.Select(r => r.Entry.Id).ToHashSet();
                    project.Repositories.RemoveAll(r => subtreeIds.Contains(r.Id));
                }
            }
        });

        // The rebuild comes before the cleanup below, so the tree no longer shows the removed rows
        // while the awaits run.
        BuildTree();

        // For each path collected before the update, cached state and background fetch entries are
        // dropped, and the scheduler entry is awaited one path at a time.
        foreach (string path in removedPaths)
        {
            _state.Forget(path);
            _backgroundFetch.Forget(path);
            await _scheduler.ForgetRepositoryAsync(path);
        }
    }

    [RelayCommand]
    private async Task RenameSelectedAsync(SidebarNodeViewModel targetNode)
    {
        // Falls back to the focused node; with neither, nothing happens.
        SidebarNodeViewModel node = targetNode ?? SelectedNode;
        if (node is null)
        {
            return;
        }

        // InitialValue is the current name. Blank input fails validation, and a cancelled prompt
        // returns null.
        string name = await _dialogs.PromptAsync(new PromptRequest
        {
            Title = _localization.Get("Rename"),
            Label = _localization.Get("ColName"),
            InitialValue = node.Name,
            Validate = value => string.IsNullOrWhiteSpace(value) ? _localization.Get("ColName") : null
        });

        if (name is null)
        {
            return;
        }

        _workspaceStore.Update(workspace =>
        {
            if (node is ProjectNodeViewModel projectNode)
            {
                Project project = workspace.FindProject(projectNode.Project.Id);
                if (project is not null)
                {
                    project.Name = name.Trim();
                }
            }
            else if (node is RepositoryNodeViewModel repositoryNode)
            {
                // Repository entries are matched by id across all projects and the first match is
                // renamed. The stored name is trimmed.
                RepositoryEntry entry = workspace.Projects
                    .SelectMany(p => p.Repositories)
                    .FirstOrDefault(r => r.Id == repositoryNode.Entry.Id);

                if (entry is not null)
                {
                    entry.DisplayName = name.Trim();
                }
            }
        });

        // The rebuild shows the new name, while selection and expansion are kept by id.
        BuildTree();
    }

    /// <summary>
    /// The project a create/add action targets: the submitted target node, else the selected node;
    /// a repository node resolves to its owning project. Null when neither is a project or
    /// repository node.
    /// </summary>
    private ProjectNodeViewModel ResolveTargetProject(SidebarNodeViewModel targetNode = null)
    {
        // An explicit targetNode overrides the current selection.
        SidebarNodeViewModel node = targetNode ?? SelectedNode;
        return node switch
        {
            ProjectNodeViewModel project => project,
            RepositoryNodeViewModel repository => repository.ProjectNode,
            _ => null
        };
    }

    /// <summary>
    /// The project that workspace-level actions default to: the selected project/repository, else
    /// the first existing project. Unlike <see cref="ResolveTargetProject"/> this never yields
    /// "no project" merely because nothing is selected — only when the workspace has no projects
    /// at all.
    /// </summary>
    private ProjectNodeViewModel ResolveDefaultProject() =>
        ResolveTargetProject() ?? EnumerateNodes().OfType<ProjectNodeViewModel>().FirstOrDefault();

}
