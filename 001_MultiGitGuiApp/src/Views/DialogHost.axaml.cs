/*
 * Shows one dialog at a time in the Host control and picks its view by the view model's type. On
 * construction it loads several XAML resource dictionaries and copies the data templates they hold
 * into this control's DataTemplates. It then appends code-built templates for five view-model
 * types. Setting DialogContent puts the view model into Host and also makes it this control's
 * DataContext, so the chosen view and any bindings in the host see the same object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace MultiGitGui.App.Views;

public partial class DialogHost : UserControl
{
    /// <summary>
    /// These are loaded in array order, so their templates sit ahead of the code-built ones in
    /// DataTemplates.
    /// </summary>
    private static readonly string[] TemplateSources =
    [
        "avares://MultiGitGui/Views/Dialogs/DialogTemplates.Simple.axaml",
        "avares://MultiGitGui/Views/Dialogs/DialogTemplates.Update.axaml",
        "avares://MultiGitGui/Views/Dialogs/DialogTemplates.GitOps.axaml",
        "avares://MultiGitGui/Views/Dialogs/DialogTemplates.Workspace.axaml",
        "avares://MultiGitGui/Views/Dialogs/DialogTemplates.Gerrit.axaml",
    ];

    public DialogHost()
    {
        InitializeComponent();
        // Runs before the Add calls below, so for a type matched by both, Avalonia's first-match
        // lookup uses the file template.
        RegisterMergedTemplates();

        DataTemplates.Add(new FuncDataTemplate<PushDialogViewModel>(
            static (viewModel, _) => new Dialogs.PushDialogView { DataContext = viewModel }));
        DataTemplates.Add(new FuncDataTemplate<CheckoutDialogViewModel>(
            static (viewModel, _) => new Dialogs.CheckoutDialogView { DataContext = viewModel }));
        DataTemplates.Add(new FuncDataTemplate<CommitDetailsDialogViewModel>(
            static (viewModel, _) => new Dialogs.CommitDetailsDialogView { DataContext = viewModel }));
        DataTemplates.Add(new FuncDataTemplate<ConflictWorkbenchViewModel>(
            static (viewModel, _) => new ConflictWorkbenchView { DataContext = viewModel }));
        DataTemplates.Add(new FuncDataTemplate<RebaseWorkbenchViewModel>(
            static (viewModel, _) => new RebaseWorkbenchView { DataContext = viewModel }));
    }

    public object? DialogContent
    {
        get => Host.Content;
        set
        {
            Host.Content = value;
            DataContext = value;
        }
    }

    private void RegisterMergedTemplates()
    {
        foreach (var source in TemplateSources)
        {
            // A source that does not load as a ResourceDictionary adds nothing.
            if (AvaloniaXamlLoader.Load(new Uri(source, UriKind.Absolute)) is not ResourceDictionary templates)
                continue;

            // Only entries whose value is an IDataTemplate are copied, and any other resource in
            // the dictionary is skipped.
            foreach (var key in templates.Keys.ToArray())
            {
                if (templates.TryGetValue(key, out var value)
                    && value is IDataTemplate dataTemplate)
                    DataTemplates.Add(dataTemplate);
            }
        }
    }
}
