/*
 * Exposes the refs grids' cell builders as static delegates for the view's markup, which passes
 * each through x:Static to BuiltContent; that extension calls the builder with the markup's
 * service provider and puts the returned control in the cell. The class holds no state, only these
 * references.
 */
using System;
using Avalonia.Controls;

namespace MultiGitGui.App.Views;

/// <summary>The cell builders the view's markup uses for its stash, tag, submodule, worktree and LFS grids.</summary>
public partial class RefsView : UserControl
{
    public static readonly Func<IServiceProvider, object> RefCellBuilder = XamlViewBuilders.BuildRefTextBlock;
    public static readonly Func<IServiceProvider, object> MessageCellBuilder = XamlViewBuilders.BuildMessageBorder;
    public static readonly Func<IServiceProvider, object> TimeCellBuilder = XamlViewBuilders.BuildTimeTextBlock;
    public static readonly Func<IServiceProvider, object> SubmodulePathCellBuilder = XamlViewBuilders.BuildPathTooltipBorder;
    public static readonly Func<IServiceProvider, object> SubmoduleStatusCellBuilder = XamlViewBuilders.BuildSubmoduleStatusPanel;
    /// <summary>
    /// The main-worktree and locked columns use different icon builders, so each column's look can
    /// change on its own.
    /// </summary>
    public static readonly Func<IServiceProvider, object> MainWorktreeCellBuilder = XamlViewBuilders.BuildBoundPathIcon;
    public static readonly Func<IServiceProvider, object> WorktreePathCellBuilder = XamlViewBuilders.BuildPathBorder;
    public static readonly Func<IServiceProvider, object> WorktreeBranchCellBuilder = XamlViewBuilders.BuildBranchTextBlock;
    public static readonly Func<IServiceProvider, object> LockedCellBuilder = XamlViewBuilders.BuildLockedPathIcon;
    public static readonly Func<IServiceProvider, object> LfsPatternCellBuilder = XamlViewBuilders.BuildAttributesBorder;
    public static readonly Func<IServiceProvider, object> LfsDownloadedCellBuilder = XamlViewBuilders.BuildDownloadedIcon;
    /// <summary>
    /// The worktree and LFS path cells use separate builders, so changing one leaves the other grid
    /// as it is.
    /// </summary>
    public static readonly Func<IServiceProvider, object> LfsPathCellBuilder = XamlViewBuilders.BuildPathBorder2;
}
