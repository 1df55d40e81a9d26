/*
 * Holds one row of operation output for display, with its header, output text, failure and warning
 * flags, optional repository name and a background-read flag. All of these are fixed when the row
 * is built. Only IsExpanded can change, and it raises change notifications through the generated
 * observable property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.App.ViewModels;

public sealed partial class OutputEntryViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public OutputEntryViewModel(
        string header,
        string output,
        bool isFailure,
        bool isWarning = false,
        string? repositoryName = null,
        bool isBackgroundRead = false)
    {
        Header = header;
        Output = output;
        IsFailure = isFailure;
        IsWarning = isWarning;
        RepositoryName = repositoryName;
        IsBackgroundRead = isBackgroundRead;
    }

    public string Header { get; }

    public string Output { get; }

    /// <summary>
    /// Whitespace-only output counts as no output, so such a row shows just its header.
    /// </summary>
    public bool HasOutput => !string.IsNullOrWhiteSpace(Output);

    public bool IsFailure { get; }

    public bool IsWarning { get; }

    public string? RepositoryName { get; }

    public bool IsBackgroundRead { get; }
}
