/*
 * Builds the history screen's whole visual tree in code: a toolbar row above a grid that holds the
 * commit list, a column splitter, a commit-detail body and a collapsed-state expand rail. Each
 * control gets its values through reflection bindings to the inherited DataContext, theme
 * resources read through resource observables, or localized text from TrExtension. The few
 * elements that need names are registered in one NameScope, which is attached and completed only
 * after the tree is finished. Two SizeChanged handlers pass the detail area's dimensions to
 * HistoryViewModel.ApplyDetailLayoutSizing, so the view model can size the panels from the space
 * actually available.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MultiGitGui.App.Converters;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Views;
using MultiGitGui.App.ViewModels;

namespace MultiGitGui.App.Views;

public sealed partial class HistoryView : UserControl
{
    /// <summary>
    /// Shared by every cell template and every Localize call. GetService answers null for any
    /// request, so nothing built here can resolve services through it.
    /// </summary>
    private static readonly IServiceProvider Services = new EmptyServiceProvider();

    /// <summary>
    /// Holds "Root" and every element passed through Named. It is attached to this control and
    /// completed at the end of InitializeLayout.
    /// </summary>
    private readonly NameScope _nameScope = new();

    /// <summary>
    /// These layout fields are assigned while the constructor builds the tree, so they are non-null
    /// once construction returns. The null-forgiving initializers only cover the time before that.
    /// </summary>
    private Grid DetailLayoutGrid = null!;
    private GridSplitter DetailSplitter = null!;
    private Grid DetailBodyGrid = null!;
    private ScrollViewer DetailMetaScroll = null!;
    private GridSplitter DetailMetaSplitter = null!;
    private GridSplitter DetailFileListSplitter = null!;

    public HistoryView()
    {
        // Builds the tree in the constructor, so all children and their bindings exist before a
        // DataContext arrives.
        InitializeLayout();
    }

    /// <summary>
    /// Raised by the outer detail grid. It passes the grid's new size to the view model and does
    /// nothing while the DataContext is not a HistoryViewModel.
    /// </summary>
    private void OnDetailLayoutGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
            vm.ApplyDetailLayoutSizing(e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>
    /// The inner body grid sits in an Auto column, so its size can change while the outer grid
    /// keeps its size. In that case sizing is recomputed from the outer grid's current Bounds, so
    /// the view model always receives the same reference dimensions, never the body's own size.
    /// </summary>
    private void OnDetailBodyGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is HistoryViewModel vm)
            vm.ApplyDetailLayoutSizing(DetailLayoutGrid.Bounds.Width, DetailLayoutGrid.Bounds.Height);
    }

    private void InitializeLayout()
    {
        // The control is named "Root" and registered in its own scope, so lookups by name inside
        // this scope can reach the view itself.
        Name = "Root";
        _nameScope.Register("Root", this);

        // Row 0 is sized to the toolbar, and row 1 gives all remaining height to the commit list
        // and detail panels.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        var toolbarSection = new ContinuousCornerBorder { Child = BuildToolbar() };
        toolbarSection.Classes.Add("section");
        Grid.SetRow(toolbarSection, 0);
        root.Children.Add(toolbarSection);

        // The returned grid is also stored in a field, because OnDetailBodyGridSizeChanged reads
        // its Bounds.
        DetailLayoutGrid = BuildDetailLayout();
        Grid.SetRow(DetailLayoutGrid, 1);
        root.Children.Add(DetailLayoutGrid);

        // The scope is attached and completed only after every Named call inside the build methods
        // has run. Every registration therefore happens before Complete.
        NameScope.SetNameScope(this, _nameScope);
        _nameScope.Complete();
    }

    private OverflowToolbar BuildToolbar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var modeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        modeLabel.Classes.Add("muted");
        modeLabel.Classes.Add("badge");
        // The mode badge shows the same text as its tooltip, so a label cut short by the badge
        // styling can still be read in full.
        BindPath(modeLabel, TextBlock.TextProperty, "HistoryModeLabel");
        BindPath(modeLabel, ToolTip.TipProperty, "HistoryModeLabel");
        panel.Children.Add(modeLabel);

        var allRefs = new CheckBox();
        Localize(allRefs, ContentControl.ContentProperty, "HistoryAllRefs");
        BindPath(allRefs, ToggleButton.IsCheckedProperty, "AllRefs");
        panel.Children.Add(allRefs);

        var firstParent = new CheckBox();
        Localize(firstParent, ContentControl.ContentProperty, "HistoryFirstParent");
        BindPath(firstParent, ToggleButton.IsCheckedProperty, "FirstParentOnly");
        panel.Children.Add(firstParent);

        panel.Children.Add(CreateFilterBox("TextFilter", "HistoryFilterText"));
        panel.Children.Add(CreateFilterBox("PathFilter", "HistoryFilterPath"));
        panel.Children.Add(CreateToolbarButton("Filter", "ApplyFilterCommand"));
        panel.Children.Add(CreateToolbarButton("Clear", "ClearFilterCommand"));

        // The spinner is small enough to sit in the toolbar row. Below, both its activity and its
        // visibility follow IsLoading, so it takes no space when idle.
        var spinner = new LoadingSpinner
        {
            Width = 14,
            Height = 14,
            StrokeThickness = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        BindResource(spinner, LoadingSpinner.BrushProperty, "MggAccentBrush");
        BindPath(spinner, LoadingSpinner.IsActiveProperty, "IsLoading");
        BindPath(spinner, IsVisibleProperty, "IsLoading");
        panel.Children.Add(spinner);

        // MaxWidth with CharacterEllipsis stops a long repository label from pushing the other
        // toolbar items aside. The tooltip still shows the full text.
        var repositoryLabel = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
        };
        repositoryLabel.Classes.Add("muted");
        repositoryLabel.Classes.Add("badge");
        BindPath(repositoryLabel, TextBlock.TextProperty, "RepositoryLabel");
        BindPath(repositoryLabel, ToolTip.TipProperty, "RepositoryLabel");
        panel.Children.Add(repositoryLabel);

        // The finished horizontal panel becomes the content of an OverflowToolbar.
        return new OverflowToolbar { Content = panel };
    }

    /// <summary>
    /// Used for both the text filter and the path filter. The text is bound two-way by path, the
    /// placeholder is localized, and the width comes from the shared MggFilterInputWidth resource
    /// so both boxes match.
    /// </summary>
    private static TextBox CreateFilterBox(string textPath, string placeholderKey)
    {
        var box = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        BindPath(box, TextBox.TextProperty, textPath);
        Localize(box, TextBox.PlaceholderTextProperty, placeholderKey);
        BindResource(box, WidthProperty, "MggFilterInputWidth");
        return box;
    }

    /// <summary>
    /// Shared by toolbar and banner buttons. A localized label plus a command resolved by name on
    /// the current DataContext; the "toolbar" style class gives them a common look.
    /// </summary>
    private static Button CreateToolbarButton(string labelKey, string commandPath)
    {
        var button = new Button();
        button.Classes.Add("toolbar");
        Localize(button, ContentControl.ContentProperty, labelKey);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Four columns: column 0 is the commit list, which takes the remaining width but never less
    /// than 220. Column 1 is a fixed 4-pixel splitter, column 2 is the detail body sized to its
    /// content, and column 3 is the expand rail. With both Auto columns collapsed, the list fills
    /// everything except the splitter strip.
    /// </summary>
    private Grid BuildDetailLayout()
    {
        var grid = Named(new Grid(), "DetailLayoutGrid");
        grid.AddHandler(SizeChangedEvent, OnDetailLayoutGridSizeChanged);
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 220 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { MinWidth = 0 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var commitList = BuildCommitList();
        Grid.SetColumn(commitList, 0);
        grid.Children.Add(commitList);

        // The splitter is shown only while CanResizeDetailPanel is true, so it can be hidden when
        // the detail panel is not adjustable.
        DetailSplitter = CreateSplitter("DetailSplitter", GridResizeDirection.Columns, "CanResizeDetailPanel");
        Grid.SetColumn(DetailSplitter, 1);
        grid.Children.Add(DetailSplitter);

        DetailBodyGrid = BuildDetailBody();
        Grid.SetColumn(DetailBodyGrid, 2);
        grid.Children.Add(DetailBodyGrid);

        var expandRail = BuildExpandRail();
        Grid.SetColumn(expandRail, 3);
        grid.Children.Add(expandRail);

        return grid;
    }

    private Grid BuildCommitList()
    {
        // Five rows: the file-history banner, the notice, the merged-timeline hint, the commit
        // grid area that takes the remaining height, and the load-more button. Auto rows whose
        // content is hidden collapse to zero height.
        var list = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        BindPath(list, IsVisibleProperty, "EffectiveShowCommitList");

        var fileBanner = new ContinuousCornerBorder
        {
            Padding = new Thickness(8, 6, 8, 6),
            Child = BuildFileBanner(),
        };
        fileBanner.Classes.Add("section");
        BindPath(fileBanner, IsVisibleProperty, "IsFileHistory");
        Grid.SetRow(fileBanner, 0);
        list.Children.Add(fileBanner);

        var notice = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 6, 8, 6),
        };
        notice.Classes.Add("muted");
        BindPath(notice, TextBlock.TextProperty, "Notice");
        // The notice is shown only when its text is not empty, so an empty notice leaves no blank
        // wrapped line.
        BindPath(notice, IsVisibleProperty, "Notice", AppConverters.IsNotEmptyString);
        Grid.SetRow(notice, 1);
        list.Children.Add(notice);

        var noGraphHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 8, 6),
        };
        noGraphHint.Classes.Add("muted");
        Localize(noGraphHint, TextBlock.TextProperty, "HistoryNoGraphMerged");
        // This hint explains the missing graph while the merged multi-repository timeline is
        // active.
        BindPath(noGraphHint, IsVisibleProperty, "IsMergedTimelineActive");
        Grid.SetRow(noGraphHint, 2);
        list.Children.Add(noGraphHint);

        // The grid, the empty-state text and the loading overlay share one cell. The grid is
        // visible when Commits.Count is non-zero and the empty text when it is zero, so exactly
        // one of them shows. The overlay, added last, draws over both.
        var gridHost = new Grid();
        Grid.SetRow(gridHost, 3);
        gridHost.Children.Add(BuildCommitGrid());

        var emptyState = new TextBlock();
        emptyState.Classes.Add("emptyState");
        Localize(emptyState, TextBlock.TextProperty, "HistoryEmpty");
        // The binding path goes through the collection's Count. For example, 0 commits makes
        // IsZero true and the message appears, while 3 commits hides it.
        BindPath(emptyState, IsVisibleProperty, "Commits.Count", AppConverters.IsZero);
        gridHost.Children.Add(emptyState);

        // ShowDelay of zero makes the placeholder appear as soon as ShowLoadingPlaceholder turns
        // true. Its progress bar counts completed repositories against the total.
        var loadingOverlay = new LoadingOverlay { ShowDelay = TimeSpan.Zero };
        BindPath(loadingOverlay, LoadingOverlay.IsActiveProperty, "ShowLoadingPlaceholder");
        BindPath(loadingOverlay, LoadingOverlay.TextProperty, "LoadingProgressText");
        BindPath(loadingOverlay, LoadingOverlay.ProgressMaximumProperty, "TotalRepositories");
        BindPath(loadingOverlay, LoadingOverlay.ProgressValueProperty, "CompletedRepositories");
        gridHost.Children.Add(loadingOverlay);

        list.Children.Add(gridHost);

        var loadMore = CreateToolbarButton("HistoryLoadMore", "LoadMoreCommand");
        BindPath(loadMore, IsVisibleProperty, "HasMore");
        // The "!" prefix negates the bound value, so the button is disabled while a load runs.
        // This keeps a second page request from starting mid-load. Visibility follows HasMore on
        // its own.
        BindPath(loadMore, IsEnabledProperty, "!IsLoading");
        loadMore.HorizontalAlignment = HorizontalAlignment.Stretch;
        loadMore.HorizontalContentAlignment = HorizontalAlignment.Center;
        loadMore.Margin = new Thickness(0, 2, 0, 2);
        Grid.SetRow(loadMore, 4);
        list.Children.Add(loadMore);

        return list;
    }

    /// <summary>
    /// Shown only in file-history mode. The caption, path, rename toggle and clear button wrap onto
    /// new lines when the column is narrow.
    /// </summary>
    private static WrapPanel BuildFileBanner()
    {
        var banner = new WrapPanel();

        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Localize(caption, TextBlock.TextProperty, "HistoryFileBanner");
        banner.Children.Add(caption);

        // The path is capped at 360 and trimmed with an ellipsis. The full path remains available
        // in the tooltip bound just below.
        var path = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360,
            Margin = new Thickness(0, 0, 12, 0),
        };
        path.Classes.Add("mono");
        BindPath(path, TextBlock.TextProperty, "FileHistoryPath");
        BindPath(path, ToolTip.TipProperty, "FileHistoryPath");
        banner.Children.Add(path);

        var followRenames = new CheckBox { Margin = new Thickness(0, 0, 10, 0) };
        Localize(followRenames, ContentControl.ContentProperty, "HistoryFollowRenames");
        BindPath(followRenames, ToggleButton.IsCheckedProperty, "FollowRenames");
        banner.Children.Add(followRenames);

        banner.Children.Add(CreateToolbarButton("HistoryClearFile", "ClearFileHistoryCommand"));

        return banner;
    }

    private DataGrid BuildCommitGrid()
    {
        // Columns are defined by hand below, so AutoGenerateColumns is off. The grid is read-only,
        // and the user may still resize, reorder and sort the columns.
        var commits = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserReorderColumns = true,
            CanUserSortColumns = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
        };
        BindPath(commits, DataGrid.ItemsSourceProperty, "Commits");
        // SelectedItem is bound to SelectedCommit, so selecting a row in the grid and setting the
        // property in the view model stay in step.
        BindPath(commits, DataGrid.SelectedItemProperty, "SelectedCommit");
        BindPath(commits, IsVisibleProperty, "Commits.Count", AppConverters.IsNotZero);
        BindResource(commits, DataGrid.RowHeightProperty, "MggDataGridRowHeight");
        commits.CellPointerPressed += OnCommitCellPointerPressed;
        commits.AddHandler(KeyDownEvent, OnCommitGridKeyDown);

        // Every menu entry binds its command by name against the grid's DataContext, which is the
        // history view model, not the clicked row. Commands have to work out their target
        // themselves, for example from SelectedCommit.
        commits.ContextMenu = new ContextMenu
        {
            Items =
            {
                CreateMenuItem("CopyCommitId", "CopyCommitIdCommand"),
                CreateMenuItem("CheckoutCommit", "CheckoutCommitCommand"),
                CreateMenuItem("CreateBranchHere", "CreateBranchHereCommand"),
                CreateMenuItem("CreateTagHere", "CreateTagHereCommand"),
                new Separator(),
                CreateMenuItem("RevertCommit", "RevertCommitCommand"),
                CreateMenuItem("CherryPickCommit", "CherryPickCommitCommand"),
                CreateMenuItem("MergeThisCommit", "MergeCommitCommand"),
                CreateMenuItem("RebaseOntoThisCommit", "RebaseOntoCommitCommand"),
                CreateMenuItem("InteractiveRebaseFromHere", "InteractiveRebaseFromHereCommand"),
                CreateMenuItem("AutosquashFromHere", "AutosquashFromHereCommand"),
                CreateMenuItem("ResetToCommit", "ResetToCommitCommand"),
            },
        };

        // The graph column has an empty header and is sized to its cells, with at least 20 pixels.
        // Its cells come from XamlBuilders.BuildCommitGraph.
        var graphColumn = new DataGridTemplateColumn
        {
            Header = "",
            Width = DataGridLength.SizeToCells,
            MinWidth = 20,
            CellTemplate = CellTemplate<CommitRowViewModel>(XamlBuilders.BuildCommitGraph),
        };
        // DataGrid columns are not controls and do not inherit a DataContext. So the binding uses
        // this view as its Source and reaches ShowCommitGraph through DataContext.
        graphColumn.Bind(DataGridColumn.IsVisibleProperty, new ReflectionBinding("DataContext.ShowCommitGraph") { Source = this });
        commits.Columns.Add(graphColumn);

        // Template columns carry no value binding of their own. The sortMemberPath argument tells
        // the grid which row property to sort by, for example RepositoryName here.
        commits.Columns.Add(CreateTemplateColumn<CommitRowViewModel>("ColRepository", new DataGridLength(130), 90, "RepositoryName", XamlBuilders.BuildRepositoryName));
        commits.Columns.Add(CreateTemplateColumn<CommitRowViewModel>("ColMessage", new DataGridLength(280), 180, "Summary", XamlBuilders.BuildSummary));
        commits.Columns.Add(CreateTemplateColumn<CommitRowViewModel>("CommitRefs", new DataGridLength(140), 90, "Refs", XamlBuilders.BuildRefs));
        commits.Columns.Add(CreateTemplateColumn<CommitRowViewModel>("ColAuthor", new DataGridLength(130), 90, "Author", XamlBuilders.BuildAuthor));

        // The cell shows When passed through the RelativeTime converter, while SortMemberPath
        // sorts on the raw When value. Rows therefore sort by actual time, not by the displayed
        // relative text.
        var whenColumn = new DataGridTextColumn
        {
            Width = new DataGridLength(90),
            MinWidth = 80,
            SortMemberPath = "When",
            Binding = new ReflectionBinding("When") { Converter = AppConverters.RelativeTime },
        };
        Localize(whenColumn, DataGridColumn.HeaderProperty, "ColWhen");
        commits.Columns.Add(whenColumn);

        commits.Columns.Add(CreateTemplateColumn<CommitRowViewModel>("ColCommit", new DataGridLength(80), 70, "ShortId", XamlBuilders.BuildCommitId));

        return commits;
    }

    /// <summary>
    /// Six rows: an Auto header, metadata at 160 pixels (at least 22), a 4-pixel splitter, the file
    /// list at 120 pixels (at least 36), another 4-pixel splitter, and the diff taking the rest (at
    /// least 24). ClipToBounds keeps content from drawing outside the body while it is resized or
    /// squeezed.
    /// </summary>
    private Grid BuildDetailBody()
    {
        var body = Named(new Grid { ClipToBounds = true }, "DetailBodyGrid");
        body.AddHandler(SizeChangedEvent, OnDetailBodyGridSizeChanged);
        BindPath(body, IsVisibleProperty, "EffectiveShowDetailPanel");
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.RowDefinitions.Add(new RowDefinition(160, GridUnitType.Pixel) { MinHeight = 22 });
        body.RowDefinitions.Add(new RowDefinition(4, GridUnitType.Pixel));
        body.RowDefinitions.Add(new RowDefinition(120, GridUnitType.Pixel) { MinHeight = 36 });
        body.RowDefinitions.Add(new RowDefinition(4, GridUnitType.Pixel));
        body.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 24 });

        var headerSection = new ContinuousCornerBorder { Child = BuildDetailHeader() };
        headerSection.Classes.Add("section");
        BindPath(headerSection, IsVisibleProperty, "EffectiveShowDetailChrome");
        Grid.SetRow(headerSection, 0);
        body.Children.Add(headerSection);

        // The metadata scrolls vertically only. With horizontal scrolling disabled, the wrapping
        // text blocks inside break at the viewport width rather than growing sideways.
        DetailMetaScroll = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = BuildDetailMeta(),
        }, "DetailMetaScroll");
        BindPath(DetailMetaScroll, IsVisibleProperty, "EffectiveShowDetailChrome");
        Grid.SetRow(DetailMetaScroll, 1);
        body.Children.Add(DetailMetaScroll);

        DetailMetaSplitter = CreateSplitter("DetailMetaSplitter", GridResizeDirection.Rows, "CanResizeDetailRows");
        // Each row splitter gets an explicit 4-pixel height to match its fixed 4-pixel row.
        DetailMetaSplitter.Height = 4;
        Grid.SetRow(DetailMetaSplitter, 2);
        body.Children.Add(DetailMetaSplitter);

        var files = BuildDetailFiles();
        Grid.SetRow(files, 3);
        body.Children.Add(files);

        DetailFileListSplitter = CreateSplitter("DetailFileListSplitter", GridResizeDirection.Rows, "CanResizeDetailRows");
        DetailFileListSplitter.Height = 4;
        Grid.SetRow(DetailFileListSplitter, 4);
        body.Children.Add(DetailFileListSplitter);

        var diff = new DiffView();
        // The diff view receives the Diff object as its own DataContext, so its inner bindings
        // resolve against the diff, not the history view model.
        BindPath(diff, DataContextProperty, "Diff");
        Grid.SetRow(diff, 5);
        body.Children.Add(diff);

        // The details overlay starts at row 1 and spans 5 rows, covering metadata, both splitters,
        // the files and the diff. The header in row 0 stays uncovered and usable while details
        // load.
        var detailsLoading = new LoadingOverlay();
        BindPath(detailsLoading, LoadingOverlay.IsActiveProperty, "IsDetailsLoading");
        Localize(detailsLoading, LoadingOverlay.TextProperty, "HistoryLoadingDetails");
        Grid.SetRow(detailsLoading, 1);
        Grid.SetRowSpan(detailsLoading, 5);
        body.Children.Add(detailsLoading);

        return body;
    }

    /// <summary>
    /// The star column gives the title all spare width and pushes the collapse button to the right
    /// edge.
    /// </summary>
    private static Grid BuildDetailHeader()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock();
        Localize(title, TextBlock.TextProperty, "CommitDetails");
        title.Classes.Add("heading");
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        // This button starts expanded because it lives inside the visible panel. It shares
        // ToggleDetailPanelCommand with the expand rail button.
        var collapse = new CollapsibleToggleButton { Edge = PanelEdge.Right, IsExpanded = true };
        Localize(collapse, CollapsibleToggleButton.CollapseToolTipProperty, "CollapseDetail");
        Localize(collapse, CollapsibleToggleButton.ExpandToolTipProperty, "ExpandDetail");
        BindPath(collapse, Button.CommandProperty, "ToggleDetailPanelCommand");
        Grid.SetColumn(collapse, 1);
        header.Children.Add(collapse);

        return header;
    }

    /// <summary>
    /// Each field is a SelectableTextBlock, so the id, message and author can be selected and
    /// copied. Every value binds through Details.Commit.
    /// </summary>
    private static StackPanel BuildDetailMeta()
    {
        var meta = new StackPanel { Margin = new Thickness(8, 6, 8, 6), Spacing = 2 };

        var id = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(id, TextBlock.TextProperty, "Details.Commit.Id");
        id.Classes.Add("mono");
        meta.Children.Add(id);

        var summary = new SelectableTextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        BindPath(summary, TextBlock.TextProperty, "Details.Commit.Summary");
        meta.Children.Add(summary);

        var message = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(message, TextBlock.TextProperty, "Details.Commit.Body");
        message.Classes.Add("muted");
        meta.Children.Add(message);

        var author = new SelectableTextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        BindPath(author, TextBlock.TextProperty, "Details.Commit.AuthorName");
        author.Classes.Add("muted");
        author.Classes.Add("badge");
        BindPath(author, ToolTip.TipProperty, "Details.Commit.AuthorName");
        meta.Children.Add(author);

        var authored = new SelectableTextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        authored.Classes.Add("muted");
        authored.Classes.Add("badge");
        // The author date appears as absolute time in both the text and the tooltip, because the
        // badge can be trimmed.
        BindPath(authored, TextBlock.TextProperty, "Details.Commit.AuthorWhen", AppConverters.AbsoluteTime);
        BindPath(authored, ToolTip.TipProperty, "Details.Commit.AuthorWhen", AppConverters.AbsoluteTime);
        meta.Children.Add(authored);

        return meta;
    }

    /// <summary>
    /// The file frame and the no-files message share one cell. The frame shows when DetailFiles has
    /// items, and the message follows its own ShowDetailNoFiles flag, so the two are not tied to
    /// each other by this code.
    /// </summary>
    private Grid BuildDetailFiles()
    {
        var host = new Grid();
        BindPath(host, IsVisibleProperty, "EffectiveShowDetailChrome");

        // ClipToBounds on the rounded frame keeps the grid's square corners inside the
        // MggRadiusSmall corner radius.
        var frame = new ContinuousCornerBorder { ClipToBounds = true, Child = BuildFileGrid() };
        BindResource(frame, ContinuousCornerBorder.CornerRadiusProperty, "MggRadiusSmall");
        BindPath(frame, IsVisibleProperty, "DetailFiles.Count", AppConverters.IsNotZero);
        host.Children.Add(frame);

        var noFiles = new TextBlock();
        noFiles.Classes.Add("emptyState");
        Localize(noFiles, TextBlock.TextProperty, "HistoryNoFiles");
        BindPath(noFiles, IsVisibleProperty, "ShowDetailNoFiles");
        host.Children.Add(noFiles);

        return host;
    }

    private DataGrid BuildFileGrid()
    {
        var files = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        BindPath(files, DataGrid.ItemsSourceProperty, "DetailFiles");
        BindPath(files, DataGrid.SelectedItemProperty, "SelectedDetailFile");
        // AddHandler is used here where the commit grid uses an event. This registers the pointer
        // handler for PointerPressed routed through the file grid.
        files.AddHandler(PointerPressedEvent, OnDetailFileListPointerPressed);
        BindResource(files, DataGrid.RowHeightProperty, "MggDenseRowHeight");
        // Horizontal scrolling is disabled because the star-width path column absorbs spare width
        // and the count columns are capped.
        ScrollViewer.SetHorizontalScrollBarVisibility(files, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(files, ScrollBarVisibility.Auto);

        // These commands also bind on the view model. They work from whatever the view model
        // treats as the current file, such as SelectedDetailFile.
        files.ContextMenu = new ContextMenu
        {
            Items =
            {
                CreateMenuItem("DiffToolCompareInDiffTool", "CompareInDiffToolCommand"),
                CreateMenuItem("OpenWithSystem", "OpenWithSystemCommand"),
                CreateMenuItem("OpenFolder", "OpenFolderCommand"),
            },
        };

        files.Columns.Add(CreateTemplateColumn<CommitFileChange>("ColPath", new DataGridLength(1, DataGridLengthUnitType.Star), 60, "DisplayPath", XamlBuilders.BuildDisplayPath));
        files.Columns.Add(CreateCountColumn("+", "success", "ColAdded", "Additions", XamlBuilders.BuildAdditions));
        files.Columns.Add(CreateCountColumn("−", "failure", "ColRemoved", "Deletions", XamlBuilders.BuildDeletions));

        return files;
    }

    /// <summary>
    /// The header is a TextBlock showing the symbol, colored by the given style class ("success" or
    /// "failure"), with the localized name only in its tooltip. The width starts at 40 and the user
    /// can resize it between 32 and 64.
    /// </summary>
    private static DataGridTemplateColumn CreateCountColumn(string symbol, string styleClass, string toolTipKey, string sortMemberPath, Func<IServiceProvider, object> build)
    {
        var header = new TextBlock { Text = symbol, HorizontalAlignment = HorizontalAlignment.Center };
        header.Classes.Add(styleClass);
        Localize(header, ToolTip.TipProperty, toolTipKey);

        return new DataGridTemplateColumn
        {
            Width = new DataGridLength(40),
            MinWidth = 32,
            MaxWidth = 64,
            SortMemberPath = sortMemberPath,
            Header = header,
            CellTemplate = CellTemplate<CommitFileChange>(build),
        };
    }

    /// <summary>
    /// The rail is shown when ShowDetailExpandRail is true, as a thin bordered strip. Its button
    /// starts collapsed, so both tooltip states say "ExpandDetail", and it fires the same toggle
    /// command as the header's collapse button.
    /// </summary>
    private static ContinuousCornerBorder BuildExpandRail()
    {
        var expand = new CollapsibleToggleButton
        {
            Edge = PanelEdge.Right,
            IsExpanded = false,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2, 4, 2, 4),
        };
        Localize(expand, CollapsibleToggleButton.CollapseToolTipProperty, "ExpandDetail");
        Localize(expand, CollapsibleToggleButton.ExpandToolTipProperty, "ExpandDetail");
        BindPath(expand, Button.CommandProperty, "ToggleDetailPanelCommand");

        var rail = new ContinuousCornerBorder
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = expand,
        };
        rail.Classes.Add("section");
        BindPath(rail, IsVisibleProperty, "ShowDetailExpandRail");
        return rail;
    }

    /// <summary>
    /// Splitters are named and registered in the scope, shown only while visibilityPath is true,
    /// and painted with the theme's border brush.
    /// </summary>
    private GridSplitter CreateSplitter(string name, GridResizeDirection direction, string visibilityPath)
    {
        var splitter = Named(new GridSplitter { ResizeDirection = direction }, name);
        BindPath(splitter, IsVisibleProperty, visibilityPath);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "MggBorderBrush");
        return splitter;
    }

    private static MenuItem CreateMenuItem(string headerKey, string commandPath)
    {
        var item = new MenuItem();
        Localize(item, MenuItem.HeaderProperty, headerKey);
        BindPath(item, MenuItem.CommandProperty, commandPath);
        return item;
    }

    private static DataGridTemplateColumn CreateTemplateColumn<T>(string headerKey, DataGridLength width, double minWidth, string sortMemberPath, Func<IServiceProvider, object> build)
    {
        var column = new DataGridTemplateColumn
        {
            Width = width,
            MinWidth = minWidth,
            SortMemberPath = sortMemberPath,
            CellTemplate = CellTemplate<T>(build),
        };
        Localize(column, DataGridColumn.HeaderProperty, headerKey);
        return column;
    }

    /// <summary>
    /// The item and name-scope arguments are ignored, so each cell builds its control from the
    /// shared empty service provider alone. The cell content then gets the row item through its
    /// inherited DataContext. If build returns something that is not a Control, the cast throws.
    /// </summary>
    private static FuncDataTemplate<T> CellTemplate<T>(Func<IServiceProvider, object> build)
        => new((_, _) => (Control)build(Services));

    /// <summary>
    /// This sets the element's Name and records it in the view's scope under the same key. Using
    /// one name for both keeps style selectors and scope lookups in agreement.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        _nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// A ReflectionBinding without a Source resolves against the target's inherited DataContext.
    /// The optional converter is applied on the way to the target property.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        => target.Bind(property, new ReflectionBinding(path) { Converter = converter });

    /// <summary>
    /// The binding follows the resource key, so a theme or resource change updates the property
    /// without rebuilding the control.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// TrExtension may produce a binding or a plain value. A binding is attached so the text can
    /// update later; any other value is set once.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TrExtension(key).ProvideValue(Services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Used only as the Services value. Every GetService call answers null whatever type is asked
    /// for.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
