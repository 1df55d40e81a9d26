using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MultiGitGui.App.Views;

/// <summary>
/// Supplies Blame grid columns from <see cref="BlameViewLayout"/>.
/// </summary>
public sealed class BlameColumnDefinitionsExtension : MarkupExtension
{
    /// <summary>
    /// Each XAML use calls CreateColumnDefinitions, so the grid starts from the shared layout.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => BlameViewLayout.CreateColumnDefinitions();
}
