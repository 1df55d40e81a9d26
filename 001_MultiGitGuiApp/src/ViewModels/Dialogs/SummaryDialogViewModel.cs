/*
 * Presents a finished batch as rows, problem rows first, and pairs each item with its repository
 * transcript by path. A transcript pane is rebuilt whenever the selection changes. With no row
 * selected, the pane shows every repository's entries followed by the unattributed ones. Header,
 * Counts and DurationLabel are recomputed from the record's summary on each read, and the copy
 * commands hand tab-separated or newline-joined text to the shell service. Accept and Cancel both
 * close with true.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// The batch summary: one row per repository, problems first, with
/// the captured git transcript of the selected row (or of the whole run).
/// Accepting (or the window close) returns true.
/// </summary>
public sealed partial class SummaryDialogViewModel : DialogViewModelBase<bool>
{
    private readonly IShellService _shell;
    /// <summary>
    /// Optional callback that receives the selected repository name; when it is null,
    /// OpenInOutputPanel does nothing.
    /// </summary>
    private readonly Action<string>? _openInOutputPanel;

    public SummaryDialogViewModel(
        LastOperationRecord record,
        ILocalizationService localization,
        IShellService shell,
        Action<string>? openInOutputPanel = null)
    {
        Record = record;
        Localization = localization;
        _shell = shell;
        _openInOutputPanel = openInOutputPanel;

        // A null summary leaves Rows empty and SelectedRow null, so the pane shows the whole-run
        // transcript and Header shows the unexpected-end text.
        BatchSummary? last = record.Summary;
        if (last is not null)
        {
            // Problems first: a glance shows what needs attention.
            foreach (BatchItemUpdate item in last.Items
                         .OrderByDescending(i => i.State.IsProblem())
                         .ThenBy(i => i.Target.RepositoryName, StringComparer.CurrentCulture))
            {
                Rows.Add(new SummaryRowViewModel
                {
                    Item = item,
                    Transcript = record.Transcripts.Repositories
                        .FirstOrDefault(t => t.RepositoryPath == item.Target.RepositoryPath),
                });
            }

            // Changing SelectedRow from null to the first row fires OnSelectedRowChanged, which
            // already rebuilds the transcript.
            SelectedRow = Rows.FirstOrDefault();
        }

        // This call covers the case of no rows, where SelectedRow stays null and no change fires.
        // A second rebuild is harmless because RebuildTranscript clears the entries first.
        RebuildTranscript();
    }

    public LastOperationRecord Record { get; }

    public ILocalizationService Localization { get; }

    public BatchSummary? Summary => Record.Summary;

    public ObservableCollection<SummaryRowViewModel> Rows { get; } = [];

    public ObservableCollection<OutputEntryViewModel> TranscriptEntries { get; } = [];

    public bool CanOpenInOutputPanel => SelectedRow is not null;

    public string Header
    {
        get
        {
            BatchSummary? summary = Summary;
            return summary is null ? Localization.Get("SummaryUnexpectedEnd") : Localization.Format(
                "SummaryHeader",
                summary.OperationName,
                summary.Items.Length);
        }
    }

    public string Counts
    {
        get
        {
            BatchSummary? summary = Summary;
            if (summary is null)
            {
                return string.Empty;
            }

            // Succeeded is always listed, even at zero, while the other counts appear only when
            // positive. For example, 3 succeeded and 1 failed gives "Succeeded: 3   Failed: 1"
            // with the localized labels.
            List<string> parts = [$"{Localization.Get("SummarySucceeded")}: {summary.SucceededCount}"];
            if (summary.SkippedCount > 0)
            {
                parts.Add($"{Localization.Get("SummarySkipped")}: {summary.SkippedCount}");
            }

            if (summary.FailedCount > 0)
            {
                parts.Add($"{Localization.Get("SummaryFailed")}: {summary.FailedCount}");
            }

            if (summary.NeedsAttentionCount > 0)
            {
                parts.Add($"{Localization.Get("SummaryNeedsAttention")}: {summary.NeedsAttentionCount}");
            }

            if (summary.CanceledCount > 0)
            {
                parts.Add($"{Localization.Get("SummaryCanceled")}: {summary.CanceledCount}");
            }

            return string.Join("   ", parts);
        }
    }

    public string DurationLabel
    {
        get
        {
            BatchSummary? summary = Summary;
            return summary is null ? string.Empty : Localization.Format(
                "SummaryDuration",
                $"{summary.Duration.TotalSeconds:F1} s");
        }
    }

    /// <summary>
    /// Shown only when the summary has problems and covers more than one item.
    /// </summary>
    public bool ShowNoTransactionNotice => Summary is { HasProblems: true } s && s.Items.Length > 1;

    [ObservableProperty]
    public partial SummaryRowViewModel? SelectedRow { get; set; }

    [ObservableProperty]
    public partial OutputEntryViewModel? SelectedEntry { get; set; }

    [ObservableProperty]
    public partial string TranscriptHeader { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowNoGitCommandNote { get; set; }

    [ObservableProperty]
    public partial bool ShowEarlierOmittedNotice { get; set; }

    [ObservableProperty]
    public partial string? NoteMessage { get; set; }

    [ObservableProperty]
    public partial string? NoteRecoveryHint { get; set; }

    [RelayCommand(CanExecute = nameof(CanCopyTranscript))]
    private async Task CopyTranscriptAsync()
    {
        // A selected entry is copied alone; otherwise every entry is copied, each as a header plus
        // any output, joined by newlines.
        string text = SelectedEntry is { } entry ? Compose(entry) : string.Join(
            Environment.NewLine,
            TranscriptEntries.Select(Compose));
        // An empty result is not sent to the shell.
        if (text.Length > 0)
        {
            await _shell.CopyTextAsync(text);
        }
    }

    /// <summary>
    /// Kept current by RebuildTranscript, which raises CanExecuteChanged after refilling the
    /// entries.
    /// </summary>
    private bool CanCopyTranscript => TranscriptEntries.Count > 0;

    [RelayCommand]
    private async Task CopySummaryAsync()
    {
        if (Summary is null || Rows.Count == 0)
        {
            return;
        }

        // Header plus one row per item.
        StringBuilder builder = new();
        // The exit-code column title comes from the "OutputExitCode" format with an empty
        // argument, trimmed of the surrounding spaces.
        builder.AppendLine(string.Join(
            '\t',
            Localization.Get("ColRepository"),
            Localization.Get("ColState"),
            Localization.Get("ColMessage"),
            Localization.Get("ColNotes"),
            Localization.Format("OutputExitCode", string.Empty).Trim()));
        foreach (SummaryRowViewModel row in Rows)
        {
            builder.AppendLine(string.Join(
                '\t',
                row.RepositoryName,
                StateLabel(row.State),
                row.Message ?? string.Empty,
                row.RecoveryHint ?? string.Empty,
                row.ExitCode?.ToString(CultureInfo.CurrentCulture) ?? string.Empty));
        }

        await _shell.CopyTextAsync(builder.ToString());
    }

    [RelayCommand(CanExecute = nameof(CanOpenInOutputPanel))]
    private void OpenInOutputPanel()
    {
        SummaryRowViewModel? row = SelectedRow;
        if (row is not null)
        {
            _openInOutputPanel?.Invoke(row.RepositoryName);
        }
    }

    [RelayCommand]
    private void Accept()
        => Close(true);

    protected override void Cancel()
        => Close(true);

    /// <summary>
    /// Refreshes the pane and re-evaluates the open-in-panel command, whose availability depends on
    /// the selection.
    /// </summary>
    partial void OnSelectedRowChanged(SummaryRowViewModel? value)
    {
        RebuildTranscript();
        OpenInOutputPanelCommand.NotifyCanExecuteChanged();
    }

    private void RebuildTranscript()
    {
        // The notes are reset first so that a previous row's message never carries over to a row
        // that has a transcript.
        TranscriptEntries.Clear();
        NoteMessage = null;
        NoteRecoveryHint = null;
        // There are three cases: a row with a transcript, a row without one, and no row at all,
        // which means the whole run.
        if (SelectedRow is { Transcript: { } repo } row)
        {
            AddEntries(repo.Entries, repo.RepositoryName);
            ShowNoGitCommandNote = repo.Entries.IsEmpty;
            ShowEarlierOmittedNotice = repo.EarlierEntriesOmitted;
            TranscriptHeader = Localization.Format("SummaryTranscriptFor", repo.RepositoryName);
            // The row's message and hint stand in only when the transcript has no entries.
            if (ShowNoGitCommandNote)
            {
                NoteMessage = SelectedRow.Message;
                NoteRecoveryHint = SelectedRow.RecoveryHint;
            }
        }
        else if (SelectedRow is { } noRepo)
        {
            ShowNoGitCommandNote = true;
            ShowEarlierOmittedNotice = false;
            TranscriptHeader = Localization.Format("SummaryTranscriptFor", noRepo.RepositoryName);
            NoteMessage = noRepo.Message;
            NoteRecoveryHint = noRepo.RecoveryHint;
        }
        else
        {
            foreach (RepositoryTranscript transcript in Record.Transcripts.Repositories)
            {
                AddEntries(transcript.Entries, transcript.RepositoryName);
            }

            // Unattributed entries get a null repository name, so their headers have no bracketed
            // prefix.
            AddEntries(Record.Transcripts.Unattributed, null);
            ShowNoGitCommandNote = false;
            ShowEarlierOmittedNotice = Record.Transcripts.Repositories.Any(r => r.EarlierEntriesOmitted);
            TranscriptHeader = Localization.Get("SummaryTranscript");
        }

        // Only the first failing entry is expanded, so the first error is visible without
        // clicking.
        OutputEntryViewModel? failure = TranscriptEntries.FirstOrDefault(e => e.IsFailure);
        if (failure is not null)
        {
            failure.IsExpanded = true;
        }

        CopyTranscriptCommand.NotifyCanExecuteChanged();
    }

    private void AddEntries(ImmutableArray<TranscriptEntry> entries, string? repositoryName)
    {
        foreach (TranscriptEntry entry in entries)
        {
            TranscriptEntries.Add(BuildEntry(entry, repositoryName));
        }
    }

    /// <summary>
    /// An entry counts as a failure exactly when it did not succeed.
    /// </summary>
    private static OutputEntryViewModel BuildEntry(TranscriptEntry entry, string? repositoryName)
        => new(
            ComposeHeader(repositoryName, entry),
            entry.Output,
            !entry.Succeeded,
            false,
            repositoryName,
            entry.IsBackgroundRead);

    /// <summary>
    /// Builds a header such as "[repo]  git fetch  -&gt; 1  (125 ms)"; the prefix is dropped when
    /// there is no name and the timing when the duration is not positive.
    /// </summary>
    private static string ComposeHeader(string? repositoryName, TranscriptEntry entry)
    {
        StringBuilder builder = new();
        if (!string.IsNullOrEmpty(repositoryName))
        {
            builder.Append('[').Append(repositoryName).Append("]  ");
        }

        builder.Append(entry.CommandLine);
        builder.Append("  -> ").Append(entry.ExitCode);
        if (entry.Duration > TimeSpan.Zero)
        {
            // Milliseconds are rounded to a whole number in the current culture.
            builder.Append("  (").Append(entry.Duration.TotalMilliseconds.ToString("F0", CultureInfo.CurrentCulture))
                .Append(" ms)");
        }

        return builder.ToString();
    }

    private string StateLabel(RepositoryOperationState state) => state switch
    {
        RepositoryOperationState.Success => Localization.Get("SummarySucceeded"),
        RepositoryOperationState.Skipped => Localization.Get("SummarySkipped"),
        RepositoryOperationState.Failed => Localization.Get("SummaryFailed"),
        RepositoryOperationState.RequiresAttention => Localization.Get("SummaryNeedsAttention"),
        RepositoryOperationState.Canceled => Localization.Get("SummaryCanceled"),
        RepositoryOperationState.Running => Localization.Get("StatusRunningLabel"),
        RepositoryOperationState.Preflight => Localization.Get("SummaryPreflight"),
        RepositoryOperationState.Pending => Localization.Get("SummaryPending"),
        _ => string.Empty,
    };

    /// <summary>
    /// Entries without output copy as their header line alone.
    /// </summary>
    private static string Compose(OutputEntryViewModel row)
        => row.HasOutput ? row.Header + Environment.NewLine + row.Output : row.Header;
}

/// <summary>One change-or-blocker line of the plan-diff dialog.</summary>
public sealed class PlanDiffRowViewModel
{
    /// <summary>
    /// For the blocker row this holds the localized blocking label instead of a repository name.
    /// </summary>
    public required string RepositoryName { get; init; }

    public required string Description { get; init; }
}
