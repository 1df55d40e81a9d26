namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>The setup wizard's pages, in order.</summary>
public enum SetupWizardStep
{
    Welcome,
    Data,
    Git,
    Done,
}
