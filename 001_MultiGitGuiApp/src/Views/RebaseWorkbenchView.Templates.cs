/*
 * Exposes the rebase row-cell builders as static delegates that the view's markup reaches with
 * x:Static and hands to BuiltContent, which calls each with the markup's service provider.
 */
using System;
using Avalonia.Controls;

namespace MultiGitGui.App.Views;

/// <summary>The row builders the view's markup uses for its cells.</summary>
public partial class RebaseWorkbenchView : UserControl
{
    /// <summary>
    /// Each field only points at a builder method; nothing is built until markup calls it.
    /// </summary>
    public static readonly Func<IServiceProvider, object> ActionCellBuilder = RowTemplates.BuildActionComboBox;
    public static readonly Func<IServiceProvider, object> WhenCellBuilder = RowTemplates.BuildWhenTimeText;
    public static readonly Func<IServiceProvider, object> SignedCellBuilder = RowTemplates.BuildSignedMarker;
    public static readonly Func<IServiceProvider, object> PublishedCellBuilder = RowTemplates.BuildPublishedMarker;
    public static readonly Func<IServiceProvider, object> DisplayPathCellBuilder = RowTemplates.BuildDisplayPathText;
}
