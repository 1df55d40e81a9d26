/*
 * Picks the localized tooltip for the content maximize button: the "RestoreContent" text when the
 * first bound value is true, otherwise the "MaximizeContent" text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.Ui.Controls;

/// <summary>Selects a localized tooltip for the top content maximize/restore button.</summary>
public sealed class ContentMaximizeTipConverter : IMultiValueConverter
{
    public static readonly ContentMaximizeTipConverter Instance = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Missing values, non-bool values and false all count as not maximized.
        var maximized = values.Count > 0 && values[0] is bool flag && flag;
        return Loc.Get(maximized ? "RestoreContent" : "MaximizeContent");
    }
}
