using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core;

namespace MultiGitGui.App.Views;

/// <summary>
/// Branches, stashes and remotes of one repository.
/// </summary>
public partial class RefsView : UserControl
{
    /// <summary>
    /// Loads the markup, whose resources hold the keyed cell templates.
    /// </summary>
    public RefsView() => InitializeComponent();
}
