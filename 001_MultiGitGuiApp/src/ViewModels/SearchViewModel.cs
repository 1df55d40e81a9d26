/*
 * Runs one typed search across every target of the current repository scope and turns the results
 * into one group of hits per repository for the view. SearchAsync checks the scope and the trimmed
 * query, then hands the coordinator and batch runner one read-only item per target. Each item
 * dispatches on the captured mode to a commit, SHA, content or filename query, caps its hits and
 * appends them under a lock. A generation counter and the identity of the live cancellation source
 * let a finishing run tell whether it is still current, so only the latest search writes Groups,
 * Notice and IsSearching. Each hit title is split into plain and highlighted spans using the
 * current case, whole-word and regex options.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// Orchestrates the search tab: one query across the scoped repositories in
/// one of five typed modes (commit messages, authors, SHAs, file contents via
/// <c>git grep</c>, or file paths). Searches run as one
/// <see cref="OperationCoordinator"/> operation with one read-only item per
/// repository; the collected results are grouped by repository.
/// </summary>
public sealed partial class SearchViewModel : ObservableObject
{
    /// <summary>
    /// The maximum hits shown per repository per search. Hitting the cap
    /// surfaces an explicit "showing first N" notice so no silent truncation
    /// occurs.
    /// </summary>
    public const int DefaultMaxPerRepo = 500;

    private readonly IGitQueryService _queries;
    private readonly IGitHistoryService _history;
    private readonly IBatchOperationRunner _batch;
    private readonly OperationCoordinator _coordinator;
    private readonly ILocalizationService _localization;
    private readonly WindowLayoutState _layout;
    private readonly IShellService _shell;

    /// <summary>
    /// Holds the source of the live search only; CancelSearch and a finishing current run set it
    /// back to null, and its reference identity is one of the checks in IsCurrentSearch.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Incremented by every CancelSearch and every search start, so a run that captured an older
    /// value knows a newer search or a scope change has happened since.
    /// </summary>
    private long _searchGeneration;
    /// <summary>
    /// Starts empty, so a search before the first SetScope reports that no repositories are
    /// selected.
    /// </summary>
    private RepositoryScope _scope = RepositoryScope.Empty;

    public SearchViewModel(
        IGitQueryService queries,
        IGitHistoryService history,
        IBatchOperationRunner batch,
        OperationCoordinator coordinator,
        ILocalizationService localization,
        WindowLayoutState layout,
        IShellService shell)
    {
        _queries = queries;
        _history = history;
        _batch = batch;
        _coordinator = coordinator;
        _localization = localization;
        _layout = layout;
        _shell = shell;
        Localization = localization;

        _layout.PropertyChanged += (_, e) =>
        {
            // Layout changes are forwarded so bindings to IsContentMaximized refresh; a null
            // property name means all properties changed, so it is forwarded too.
            if (e.PropertyName is nameof(WindowLayoutState.IsContentMaximized) or null)
            {
                OnPropertyChanged(nameof(IsContentMaximized));
            }
        };
    }

    private bool CanOpenWithSystem(SearchHitViewModel? hit)
    {
        // Falls back to the selected hit when the command has no parameter; only content and
        // filename hits with a non-empty path and repository path qualify, since commit hits carry
        // no file to open.
        hit ??= SelectedHit;
        return hit is { Path.Length: > 0, RepositoryPath.Length: > 0 } &&
               hit.Mode is SearchMode.Content or SearchMode.Filename;
    }

    [RelayCommand(CanExecute = nameof(CanOpenWithSystem))]
    private void OpenWithSystem(SearchHitViewModel? hit)
    {
        hit ??= SelectedHit;
        // The guard's test is repeated here because Execute can be invoked without CanExecute
        // being checked first.
        if (hit is not { Path.Length: > 0, RepositoryPath.Length: > 0 } ||
            hit.Mode is not (SearchMode.Content or SearchMode.Filename))
        {
            return;
        }

        // Hit paths are relative to the repository, so they are joined onto the repository root
        // before the shell opens them.
        string absolutePath = Path.Combine(hit.RepositoryPath, hit.Path);
        _shell.OpenWithDefaultApp(absolutePath);
    }

    public ILocalizationService Localization { get; }

    public ObservableCollection<SearchGroupViewModel> Groups { get; } = new();

    /// <summary>
    /// The second value of each option is a localization key; this order is the order of entries in
    /// the mode picker.
    /// </summary>
    public IReadOnlyList<SearchModeOption> Modes { get; } = new[]
    {
        new SearchModeOption(SearchMode.CommitMessage, "SearchModeCommitMessage"),
        new SearchModeOption(SearchMode.Author, "SearchModeAuthor"),
        new SearchModeOption(SearchMode.Sha, "SearchModeSha"),
        new SearchModeOption(SearchMode.Content, "SearchModeContent"),
        new SearchModeOption(SearchMode.Filename, "SearchModeFilename"),
    };

    public bool IsContentMaximized => _layout.IsContentMaximized;

    public ICommand ToggleContentMaximizedCommand => _layout.ToggleContentMaximizedCommand;

    /// <summary>
    /// Raised by ActivateHit with the chosen hit; subscribers decide what activation does.
    /// </summary>
    public event EventHandler<SearchHitViewModel>? HitActivated;

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private SearchMode _selectedMode = SearchMode.Content;

    [ObservableProperty]
    private SearchModeOption? _selectedModeOption;

    /// <summary>
    /// These three options affect both the content query and the highlighting in every mode, since
    /// BuildHighlightSpans reads them for all hit types.
    /// </summary>
    [ObservableProperty]
    private bool _ignoreCase = true;

    [ObservableProperty]
    private bool _wholeWord;

    [ObservableProperty]
    private bool _useRegex;

    [ObservableProperty]
    private SearchHitViewModel? _selectedHit;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private bool _isSearching;

    /// <summary>
    /// Computed from Groups, so it raises no change by itself; each place that changes Groups calls
    /// OnPropertyChanged for it.
    /// </summary>
    public bool HasResults => Groups.Count > 0;

    public bool ShowContentOptions => SelectedMode == SearchMode.Content;

    /// <summary>
    /// Any mode not listed falls back to the content placeholder.
    /// </summary>
    public string QueryPlaceholder => SelectedMode switch
    {
        SearchMode.CommitMessage => Localization.Get("SearchPlaceholderMessage"),
        SearchMode.Author => Localization.Get("SearchPlaceholderAuthor"),
        SearchMode.Sha => Localization.Get("SearchPlaceholderSha"),
        SearchMode.Content => Localization.Get("SearchPlaceholderContent"),
        SearchMode.Filename => Localization.Get("SearchPlaceholderFilename"),
        _ => Localization.Get("SearchPlaceholderContent"),
    };

    /// <summary>Selects the mode option that matches the current mode.</summary>
    public SearchViewModel InitModeSelection()
    {
        // First throws if Modes has no option for the current mode; returning the instance lets
        // this be chained after construction.
        SelectedModeOption = Modes.First(m => m.Mode == SelectedMode);
        return this;
    }

    partial void OnSelectedModeChanged(SearchMode value)
    {
        // SelectedMode and SelectedModeOption mirror each other; the option handler writes back
        // only when the mode differs, which stops the two handlers from calling each other
        // endlessly.
        OnPropertyChanged(nameof(ShowContentOptions));
        OnPropertyChanged(nameof(QueryPlaceholder));
        // FirstOrDefault leaves the option null for a mode without an entry instead of throwing.
        SelectedModeOption = Modes.FirstOrDefault(m => m.Mode == value);
    }

    partial void OnSelectedModeOptionChanged(SearchModeOption? value)
    {
        if (value is not null && SelectedMode != value.Mode)
        {
            SelectedMode = value.Mode;
        }
    }

    partial void OnSelectedHitChanged(SearchHitViewModel? value)
    {
        // The open command's guard depends on the selected hit, so its enabled state is refreshed
        // on every selection change.
        OpenWithSystemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Tab activation: cancel stale work and scope to the selection.</summary>
    public void SetScope(RepositoryScope scope)
    {
        // Cancelling first keeps a search started for the old scope from publishing into the new
        // one, because CancelSearch also bumps the generation and that run then fails
        // IsCurrentSearch.
        CancelSearch();
        _scope = scope;
        Groups.Clear();
        SelectedHit = null;
        OnPropertyChanged(nameof(HasResults));

        // An empty scope shows the no-repositories notice; otherwise any earlier notice is
        // cleared.
        if (scope.IsEmpty)
        {
            Notice = Localization.Get("OverviewNoRepositories");
            return;
        }

        Notice = null;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Each new search cancels the previous one before anything else, so at most one run is
        // current.
        CancelSearch();
        string needle = Query.Trim();
        SelectedHit = null;
        if (_scope.IsEmpty)
        {
            Groups.Clear();
            OnPropertyChanged(nameof(HasResults));
            Notice = Localization.Get("OverviewNoRepositories");
            return;
        }

        // A blank or whitespace-only query clears the results and asks for a query instead of
        // starting a batch.
        if (needle.Length == 0)
        {
            Groups.Clear();
            OnPropertyChanged(nameof(HasResults));
            Notice = Localization.Get("SearchQueryRequired");
            return;
        }

        CancellationTokenSource cancellation = new();
        _searchCancellation = cancellation;
        CancellationToken searchToken = cancellation.Token;
        // The captured generation and cancellation source identify this run for the
        // IsCurrentSearch checks made after the await.
        long generation = ++_searchGeneration;
        var targets = _scope.Targets;
        // This return happens before the try block, so the source just registered is released here
        // rather than by the finally block.
        if (targets.Count == 0)
        {
            _searchCancellation = null;
            cancellation.Dispose();
            Notice = Localization.Get("OverviewNoRepositories");
            return;
        }

        // The mode is captured once, so changing the picker mid-search does not change how the
        // remaining repositories are searched; the case, whole-word and regex options are still
        // read live when each query and highlight is built.
        SearchMode mode = SelectedMode;
        // Batch items may run concurrently, so collected is only touched while holding
        // collectedGate.
        var collected = new List<(BatchTarget Target, IReadOnlyList<SearchHitViewModel> Hits, bool Truncated)>();
        object collectedGate = new();
        int maxPerRepo = DefaultMaxPerRepo;

        IsSearching = true;
        Notice = null;
        try
        {
            // The coordinator gets the repository count and a delegate that runs the batch with
            // showSummary set to false; results reach the user through Groups and Notice, and a
            // null summary publishes nothing.
            BatchSummary? summary = await _coordinator.RunAsync(
                Localization.Get("TabSearch"),
                targets.Count,
                async (progress, token) => await _batch.RunAsync(
                    new BatchOperationDefinition
                    {
                        OperationName = Localization.Get("TabSearch"),
                        Targets = targets,
                        WorkKind = GitWorkKind.LocalRead,
                        CancelPolicy = BatchCancelPolicy.StopDispatchOnly,
                        Progress = progress,
                        // Each item observes both the batch token and this
                        // search's own cancellation.
                        Execute = async (target, ct) =>
                        {
                            // The linked source cancels the item when either the batch token or
                            // this search's own token fires; the using statement disposes it once
                            // the item finishes.
                            using var linked =
                                CancellationTokenSource.CreateLinkedTokenSource(ct, searchToken);
                            var (hits, truncated) =
                                await SearchOneAsync(target, mode, needle, maxPerRepo, linked.Token);
                            // Repositories with no hits and no truncation are not collected, so
                            // they form no group and their item is reported as skipped.
                            if (hits.Count > 0 || truncated)
                            {
                                lock (collectedGate)
                                {
                                    collected.Add((target, hits, truncated));
                                }
                            }

                            return (hits.Count > 0 || truncated)
                                ? BatchItemOutcome.Success(null, Localization.Format("SearchRepoHits", hits.Count))
                                : BatchItemOutcome.Skipped(Localization.Get("SearchNoHits"));
                        },
                    },
                    token),
                showSummary: false);

            // After the await a newer search or a scope change may have taken over; a stale run
            // then returns without touching the view, and its finally block does nothing either.
            if (!IsCurrentSearch(cancellation, generation))
            {
                return;
            }

            // A canceled batch shows the cancel notice and discards whatever partial results were
            // collected.
            if (summary?.WasCanceled == true)
            {
                Notice = Localization.Get("SearchCanceled");
                return;
            }

            if (summary is not null)
            {
                // BuildGroups copies the list under the same lock the items use, and only then is
                // Groups replaced.
                var groups = BuildGroups(collected, collectedGate);
                Groups.Clear();
                foreach (var group in groups)
                {
                    Groups.Add(group);
                }

                OnPropertyChanged(nameof(HasResults));
                // Notice becomes the empty message when there are no groups, the showing-first-N
                // message (N being 500 by default) when any group hit the cap, and null otherwise.
                Notice = Groups.Count == 0
                    ? Localization.Get("SearchEmpty")
                    : Groups.Any(g => g.Truncated)
                        ? Localization.Format("SearchTruncated", maxPerRepo)
                        : null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors other than cancellation become the notice, but only for the current search;
            // cancellation exceptions are not caught and leave the method after the finally block
            // runs.
            if (IsCurrentSearch(cancellation, generation))
            {
                Notice = ex.Message;
            }
        }
        finally
        {
            // Only the live search clears its own cancellation source and
            // busy state, so a stale run cannot touch a newer search.
            if (IsCurrentSearch(cancellation, generation))
            {
                _searchCancellation = null;
                cancellation.Dispose();
                IsSearching = false;
                OnPropertyChanged(nameof(HasResults));
            }
        }
    }

    private bool IsCurrentSearch(CancellationTokenSource cancellation, long generation)
    {
        // A run is current only while no later search or cancel has bumped the generation, its
        // source is still the registered one, and that source has not been canceled.
        return generation == _searchGeneration &&
               ReferenceEquals(_searchCancellation, cancellation) &&
               !cancellation.IsCancellationRequested;
    }

    private void CancelSearch()
    {
        // The generation bump makes any run in flight fail IsCurrentSearch, whatever it later
        // finds in the source field.
        _searchGeneration++;
        var active = _searchCancellation;
        _searchCancellation = null;

        // The source is canceled and disposed right away; the superseded run is no longer current,
        // so its finally block will not dispose it a second time.
        active?.Cancel();
        active?.Dispose();
        // Cleared here because the superseded run skips its own reset of the busy state.
        IsSearching = false;
    }

    /// <summary>
    /// Flattens the collected per-repo result lists into one group per
    /// repository.
    /// </summary>
    private static IReadOnlyList<SearchGroupViewModel> BuildGroups(
        List<(BatchTarget Target, IReadOnlyList<SearchHitViewModel> Hits, bool Truncated)> collected,
        object gate)
    {
        List<(BatchTarget Target, IReadOnlyList<SearchHitViewModel> Hits, bool Truncated)> snapshot;
        lock (gate)
        {
            // A copy is taken under the lock so the grouping below runs without holding it.
            snapshot = collected.ToList();
        }

        // Grouping uses the shared path comparer, so targets whose paths it treats as equal merge
        // into one group; groups appear in the order their first items finished.
        return snapshot
            .GroupBy(item => item.Target.RepositoryPath, PathUtilities.PathComparer)
            .Select(group =>
            {
                // Path and display name come from the first item in the group; the group is marked
                // truncated if any of its items hit the cap.
                var first = group.First();
                var model = new SearchGroupViewModel
                {
                    RepositoryPath = first.Target.RepositoryPath,
                    RepositoryName = first.Target.RepositoryName,
                    Truncated = group.Any(item => item.Truncated),
                };
                foreach (var item in group)
                {
                    foreach (var hit in item.Hits)
                    {
                        model.Hits.Add(hit);
                    }
                }

                model.NotifyHeader();
                return model;
            })
            .ToList();
    }

    [RelayCommand]
    private void ActivateHit(SearchHitViewModel? hit)
    {
        // Without a parameter the selected hit is used; with neither, the event is not raised.
        hit ??= SelectedHit;
        if (hit is not null)
        {
            HitActivated?.Invoke(this, hit);
        }
    }

    private async Task<(List<SearchHitViewModel> Hits, bool Truncated)> SearchOneAsync(
        BatchTarget target,
        SearchMode mode,
        string needle,
        int maxPerRepo,
        CancellationToken cancellationToken)
    {
        // Commit message and author modes share one log query and differ only in which filter is
        // set; a mode not listed yields no hits and no truncation.
        return mode switch
        {
            SearchMode.CommitMessage =>
                await SearchCommitsAsync(target, message: needle, author: null, maxPerRepo, cancellationToken),
            SearchMode.Author =>
                await SearchCommitsAsync(target, message: null, author: needle, maxPerRepo, cancellationToken),
            SearchMode.Sha => await SearchShaAsync(target, needle, cancellationToken),
            SearchMode.Content => await SearchContentAsync(target, needle, maxPerRepo, cancellationToken),
            SearchMode.Filename => await SearchFilenamesAsync(target, needle, maxPerRepo, cancellationToken),
            _ => (new List<SearchHitViewModel>(), false),
        };
    }

    private async Task<(List<SearchHitViewModel> Hits, bool Truncated)> SearchCommitsAsync(
        BatchTarget target,
        string? message,
        string? author,
        int maxPerRepo,
        CancellationToken cancellationToken)
    {
        // The batch item already holds this repository's scheduler slot, so the log is read
        // directly (through the scheduler again it would wait on itself).
        var commits = await _history.GetLogAsync(
            target.RepositoryPath,
            target.RepositoryName,
            new LogQuery
            {
                Skip = 0,
                Take = maxPerRepo + 1,
                AllRefs = true,
                MessageFilter = message,
                AuthorFilter = author,
            },
            cancellationToken);

        // One more commit than the cap is requested, so receiving more than maxPerRepo shows there
        // were extra results without reading them all; with the default cap, 501 returned commits
        // give 500 hits and truncated true.
        bool truncated = commits.Length > maxPerRepo;
        // Each commit copy takes its repository path and name from the target where the log left
        // them null; in author mode the needle is highlighted inside the summary, so a summary
        // without the author text stays plain.
        var hits = commits.Take(maxPerRepo).Select(commit => new SearchHitViewModel
        {
            Mode = message is not null ? SearchMode.CommitMessage : SearchMode.Author,
            RepositoryPath = target.RepositoryPath,
            RepositoryName = target.RepositoryName,
            CommitId = commit.Id,
            Commit = commit with
            {
                RepositoryPath = commit.RepositoryPath ?? target.RepositoryPath,
                RepositoryName = commit.RepositoryName ?? target.RepositoryName,
            },
            Title = commit.Summary,
            TitleSpans = BuildHighlightSpans(commit.Summary, message ?? author ?? string.Empty),
            Subtitle = $"{commit.ShortId} · {commit.AuthorName} · {commit.AuthorWhen.ToLocalTime():yyyy-MM-dd}",
        }).ToList();
        return (hits, truncated);
    }

    private async Task<(List<SearchHitViewModel> Hits, bool Truncated)> SearchShaAsync(
        BatchTarget target, string needle, CancellationToken cancellationToken)
    {
        // The needle is resolved as a revision in each repository separately; a null result means
        // it names nothing there and the repository gives no hits.
        string? sha = await _queries.ResolveRevisionAsync(target.RepositoryPath, needle, cancellationToken);
        if (sha is null)
        {
            return (new List<SearchHitViewModel>(), false);
        }

        CommitDetails? details = await _queries.GetCommitDetailsAsync(
            target.RepositoryPath, sha, cancellationToken);
        // When no details come back, a minimal commit with the SHA as its summary and the minimum
        // date is built so the hit still shows.
        CommitInfo? commit = details?.Commit ?? new CommitInfo
        {
            Id = sha,
            Summary = sha,
            AuthorName = string.Empty,
            AuthorWhen = DateTimeOffset.MinValue,
            RepositoryPath = target.RepositoryPath,
            RepositoryName = target.RepositoryName,
        };
        // Repository fields are filled from the target only where the commit left them null.
        commit = commit with
        {
            RepositoryPath = commit.RepositoryPath ?? target.RepositoryPath,
            RepositoryName = commit.RepositoryName ?? target.RepositoryName,
        };
        var hits = new List<SearchHitViewModel>(capacity: 1)
        {
            new()
            {
                Mode = SearchMode.Sha,
                RepositoryPath = target.RepositoryPath,
                RepositoryName = target.RepositoryName,
                CommitId = commit.Id,
                Commit = commit,
                Title = commit.Summary,
                TitleSpans = BuildHighlightSpans(commit.Summary, needle),
                Subtitle = commit.Id,
            },
        };
        // A SHA search gives at most one hit per repository and never reports truncation.
        return (hits, false);
    }

    private async Task<(List<SearchHitViewModel> Hits, bool Truncated)> SearchContentAsync(
        BatchTarget target, string needle, int maxPerRepo, CancellationToken cancellationToken)
    {
        // The grep options are read from the properties when each repository is queried, and the
        // cap plus one is requested, as in the commit search.
        var query = new GrepQuery
        {
            Pattern = needle,
            IgnoreCase = IgnoreCase,
            WholeWord = WholeWord,
            Regex = UseRegex,
            MaxMatchesPerRepo = maxPerRepo + 1,
        };

        IReadOnlyList<GrepMatch> matches = await _queries.GrepAsync(
            target.RepositoryPath, query, cancellationToken);
        bool truncated = matches.Count > maxPerRepo;
        // The line is trimmed before highlighting so the span offsets match the trimmed text shown
        // as the title.
        var hits = matches.Take(maxPerRepo).Select(match => new SearchHitViewModel
        {
            Mode = SearchMode.Content,
            RepositoryPath = target.RepositoryPath,
            RepositoryName = target.RepositoryName,
            Path = match.Path,
            LineNumber = match.LineNumber,
            Title = match.Line.Trim(),
            TitleSpans = BuildHighlightSpans(match.Line.Trim(), needle),
        }).ToList();
        return (hits, truncated);
    }

    private async Task<(List<SearchHitViewModel> Hits, bool Truncated)> SearchFilenamesAsync(
        BatchTarget target, string needle, int maxPerRepo, CancellationToken cancellationToken)
    {
        // The cap plus one is passed as the limit; the title keeps the repository-relative path
        // while the subtitle shows only its last segment.
        IReadOnlyList<string> paths = await _queries.FindFilesAsync(
            target.RepositoryPath, needle, maxPerRepo + 1, cancellationToken);
        bool truncated = paths.Count > maxPerRepo;
        var hits = paths.Take(maxPerRepo).Select(path => new SearchHitViewModel
        {
            Mode = SearchMode.Filename,
            RepositoryPath = target.RepositoryPath,
            RepositoryName = target.RepositoryName,
            Path = path,
            Title = path,
            TitleSpans = BuildHighlightSpans(path, needle),
            Subtitle = Path.GetFileName(path),
        }).ToList();
        return (hits, truncated);
    }

    /// <summary>
    /// Builds highlight spans for the needle against <paramref name="text"/>:
    /// regex or case-folded substring matches become <see cref="InlineSpanKind.Search"/>
    /// spans; everything else (or an entirely non-matching line) stays plain.
    /// Invalid regexes fall back to no highlight rather than throwing.
    /// </summary>
    private System.Collections.Immutable.ImmutableArray<InlineSpan> BuildHighlightSpans(
        string text, string needle)
    {
        // Empty text yields no spans at all, while non-empty text without a match gets one plain
        // span covering all of it.
        if (text.Length == 0)
        {
            return System.Collections.Immutable.ImmutableArray<InlineSpan>.Empty;
        }

        List<(int Start, int Length)> matchRanges = new();
        try
        {
            if (UseRegex)
            {
                var options = IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                // Whole-word mode wraps the pattern in a non-capturing group between word
                // boundaries, so an alternation is bounded as a whole: foo|bar becomes
                // \b(?:foo|bar)\b.
                string pattern = WholeWord ? $"\\b(?:{needle})\\b" : needle;
                foreach (Match match in Regex.Matches(text, pattern, options))
                {
                    // Zero-length matches are dropped because they would highlight nothing.
                    if (match.Success && match.Length > 0)
                    {
                        matchRanges.Add((match.Index, match.Length));
                    }
                }
            }
            else
            {
                StringComparison comparison = IgnoreCase
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                int index = 0;
                // Plain search resumes after each found occurrence, so matches never overlap: in
                // aaaa with needle aa, hits start at 0 and 2; an occurrence rejected as not a
                // whole word is skipped by its full length too.
                while ((index = text.IndexOf(needle, index, comparison)) >= 0)
                {
                    if (!WholeWord || IsWholeWord(text, index, needle.Length))
                    {
                        matchRanges.Add((index, needle.Length));
                    }

                    // Math.Max moves the search forward by at least one character per step, even
                    // with an empty needle.
                    index += Math.Max(needle.Length, 1);
                }
            }
        }
        catch (ArgumentException)
        {
            // An invalid regex simply produces no highlight.
        }

        // With no match, the whole text becomes one plain span.
        if (matchRanges.Count == 0)
        {
            return System.Collections.Immutable.ImmutableArray.Create(
                new InlineSpan(0, text.Length, InlineSpanKind.Unchanged));
        }

        var spans = System.Collections.Immutable.ImmutableArray.CreateBuilder<InlineSpan>();
        int cursor = 0;
        // Ranges are walked in start order with a cursor: a range starting before the cursor
        // overlaps an earlier highlight and is dropped, and any gap becomes a plain span. For
        // abcabc with ranges (0,3), (1,2) and (3,3), the result is Search(0,3) then Search(3,3),
        // with (1,2) skipped.
        foreach (var match in matchRanges.OrderBy(match => match.Start))
        {
            if (match.Start < cursor)
            {
                continue;
            }

            if (match.Start > cursor)
            {
                spans.Add(new InlineSpan(cursor, match.Start - cursor, InlineSpanKind.Unchanged));
            }

            spans.Add(new InlineSpan(match.Start, match.Length, InlineSpanKind.Search));
            cursor = match.Start + match.Length;
        }

        // The tail after the last highlight becomes a trailing plain span, so the spans cover the
        // text from 0 to its length without gaps.
        if (cursor < text.Length)
        {
            spans.Add(new InlineSpan(cursor, text.Length - cursor, InlineSpanKind.Unchanged));
        }

        return spans.ToImmutable();
    }

    private static bool IsWholeWord(string text, int start, int length)
    {
        // A match counts as a whole word when the characters just before and after it are absent
        // or are not letters, digits or underscore; in foo_bar, foo at 0 is rejected because an
        // underscore follows it.
        bool leftBoundary = start == 0 || !IsWordChar(text[start - 1]);
        int end = start + length;
        bool rightBoundary = end >= text.Length || !IsWordChar(text[end]);
        return leftBoundary && rightBoundary;
    }

    private static bool IsWordChar(char value) => char.IsLetterOrDigit(value) || value == '_';
}
