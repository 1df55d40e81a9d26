/*
 * Adds a third header-click state to DataGrid sorting. When the attached flag is true, clicking a
 * column that is already sorted descending clears the sort instead of flipping it back to
 * ascending. Turning the flag on subscribes a shared Sorting handler to that grid, and turning it
 * off removes it. The handler finds the column's current sort description by matching either its
 * comparer instance or its property path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;

namespace MultiGitGui.Ui.Controls;

public static class DataGridSortCycle
{
    /// <summary>
    /// With the default of false, the grid keeps its built-in sort toggling until the flag is set.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>(
            "IsEnabled",
            typeof(DataGridSortCycle),
            false,
            inherits: false,
            defaultBindingMode: BindingMode.OneWay);

    static DataGridSortCycle()
    {
        IsEnabledProperty.Changed.AddClassHandler<DataGrid>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(AvaloniaObject element)
    {
        return element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(AvaloniaObject element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Returns null when nothing matches. A column with a CustomSortComparer matches only a
    /// comparer description that holds that exact comparer instance. Any other column is matched by
    /// property path.
    /// </summary>
    internal static DataGridSortDescription? FindSortDescription(IDataGridCollectionView view, DataGridColumn column)
    {
        DataGridSortDescriptionCollection? sortDescriptions = view.SortDescriptions;
        if (sortDescriptions is null)
            return null;

        IComparer? comparer = column.CustomSortComparer;
        if (comparer is not null)
        {
            return sortDescriptions
                .OfType<DataGridComparerSortDescription>()
                .FirstOrDefault(description => ReferenceEquals(description.SourceComparer, comparer));
        }

        string? propertyName = GetSortPropertyName(column);
        if (string.IsNullOrEmpty(propertyName))
            return null;

        return sortDescriptions.FirstOrDefault(description =>
            description.HasPropertyPath && description.PropertyPath == propertyName);
    }

    private static void OnIsEnabledChanged(DataGrid grid, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.GetNewValue<bool>())
            grid.Sorting += OnSorting;
        else
            grid.Sorting -= OnSorting;
    }

    private static void OnSorting(object? sender, EventArgs e)
    {
        if (e is not DataGridColumnEventArgs args || args.Handled)
            return;
        if (sender is not DataGrid grid)
            return;

        IDataGridCollectionView? view = grid.CollectionView;
        if (view is null || !view.CanSort)
            return;

        DataGridSortDescription? description = FindSortDescription(view, args.Column);
        // Unsorted columns (null) and ascending columns fall through to the grid's own sort step.
        // Only a descending column reaches the clear below.
        if (description?.Direction != ListSortDirection.Descending)
            return;

        // Marking the event handled stops the grid from applying its own toggle. The clear then
        // removes every sort description in the view, including those on other columns.
        args.Handled = true;
        view.SortDescriptions.Clear();
    }

    /// <summary>
    /// Uses SortMemberPath first, then a Binding's Path, then any "Path" property found by
    /// reflection on other binding types. Returns null if none of these gives a value.
    /// </summary>
    private static string? GetSortPropertyName(DataGridColumn column)
    {
        if (!string.IsNullOrEmpty(column.SortMemberPath))
            return column.SortMemberPath;

        if (column is not DataGridBoundColumn boundColumn || boundColumn.Binding is null)
            return null;
        if (boundColumn.Binding is Binding reflectionBinding)
            return reflectionBinding.Path;

        object? path = boundColumn.Binding.GetType().GetProperty("Path")
            ?.GetValue(boundColumn.Binding);
        return path?.ToString();
    }
}
