/*
 * Holds the application's settings as a tree of mutable option objects rooted at AppSettings, with
 * one child object per area: Git process environment, repository scanning, concurrency, UI layout,
 * logging, push choices and Gerrit. Every class gives its defaults through property initializers,
 * so a newly constructed tree is complete without further setup. Each Clone builds a new instance,
 * copies scalar and string members directly, gives lists and the environment dictionary fresh
 * containers, and calls Clone on child option objects. Because of this, AppSettings.Clone returns
 * a tree that can be edited while the source's values, collections and child objects stay as they
 * were.
 */
using System.Collections.Generic;
using System.Linq;

namespace MultiGitGui.Core.Settings;

[DeepClone]
public sealed class AppSettings
{
    /// <summary>
    /// Only SchemaVersion's initializer reads this, so a freshly constructed AppSettings reports
    /// 13, while an instance whose property was set to another value keeps that value. Being a
    /// const, the number is compiled into any assembly that references it, so those assemblies must
    /// be rebuilt to see a new value.
    /// </summary>
    public const int CurrentSchemaVersion = 13;

    /// <summary>
    /// Clone copies this stored value rather than the constant, so a copy of settings that carry 12
    /// still reports 12 even though CurrentSchemaVersion is 13.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public GitEnvironmentOptions Git { get; set; } = new GitEnvironmentOptions();

    public ScanOptions Scan { get; set; } = new ScanOptions();

    public ConcurrencyOptions Concurrency { get; set; } = new ConcurrencyOptions();

    public UiOptions Ui { get; set; } = new UiOptions();

    public LogOptions Log { get; set; } = new LogOptions();

    public PushOptions Push { get; set; } = new PushOptions();

    public UpdateOptions Update { get; set; } = new UpdateOptions();

    public GerritOptions Gerrit { get; set; } = new GerritOptions();

    /// <summary>
    /// Each child is passed through its own Clone, so replacing or editing a child on the copy does
    /// not reach the original. Members are assigned one by one: a property added to this class but
    /// left out of this list gets its initializer default in the clone instead of the source's
    /// value. The same holds for every Clone below.
    /// </summary>
    public AppSettings Clone() => new AppSettings
    {
        SchemaVersion = SchemaVersion,
        Git = Git.Clone(),
        Scan = Scan.Clone(),
        Concurrency = Concurrency.Clone(),
        Ui = Ui.Clone(),
        Log = Log.Clone(),
        Push = Push.Clone(),
        Update = Update.Clone(),
        Gerrit = Gerrit.Clone(),
    };
}

[DeepClone]
public sealed class UpdateOptions
{
    public bool NeverRemind { get; set; }

    public string? LastPromptedVersion { get; set; }

    public string? LastCheckUtc { get; set; }

    /// <summary>
    /// The members are a bool and two strings, and strings are immutable, so copying the references
    /// already gives a copy that cannot change through the original.
    /// </summary>
    public UpdateOptions Clone() => new UpdateOptions
    {
        NeverRemind = NeverRemind,
        LastPromptedVersion = LastPromptedVersion,
        LastCheckUtc = LastCheckUtc,
    };
}

[DeepClone]
public sealed class GitEnvironmentOptions
{
    public string? ExecutablePath { get; set; }

    public string? HomeDirectory { get; set; }

    public string? GlobalConfigPath { get; set; }

    public string? SystemConfigPath { get; set; }

    public bool IgnoreSystemConfig { get; set; }

    public string? XdgConfigHome { get; set; }

    public string? ExecPath { get; set; }

    public string? SshCommand { get; set; }

    /// <summary>
    /// The initializer runs on every construction, so each instance starts with its own empty
    /// dictionary that uses the default comparer, and no two instances share one.
    /// </summary>
    public Dictionary<string, string> ExtraEnvironment { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// The default of 120 seconds is two minutes.
    /// </summary>
    public int LocalTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// The default of 1800 seconds is 30 minutes, fifteen times the local default of 120 seconds.
    /// </summary>
    public int NetworkTimeoutSeconds { get; set; } = 1800;

    public bool AllowTerminalPrompt { get; set; }

    /// <summary>
    /// ExtraEnvironment is copied into a new dictionary with the source's own comparer. If the
    /// source ignores case, "PATH" and "Path" still find the same entry in the copy. Because the
    /// comparer is the same, no two source keys can collide during the copy, so the constructor
    /// cannot meet a duplicate key.
    /// </summary>
    public GitEnvironmentOptions Clone() => new GitEnvironmentOptions
    {
        ExecutablePath = ExecutablePath,
        HomeDirectory = HomeDirectory,
        GlobalConfigPath = GlobalConfigPath,
        SystemConfigPath = SystemConfigPath,
        IgnoreSystemConfig = IgnoreSystemConfig,
        XdgConfigHome = XdgConfigHome,
        ExecPath = ExecPath,
        SshCommand = SshCommand,
        ExtraEnvironment = new Dictionary<string, string>(ExtraEnvironment, ExtraEnvironment.Comparer),
        LocalTimeoutSeconds = LocalTimeoutSeconds,
        NetworkTimeoutSeconds = NetworkTimeoutSeconds,
        AllowTerminalPrompt = AllowTerminalPrompt,
    };
}

/// <summary>
/// Settings for finding repositories under a folder tree.
/// </summary>
[DeepClone]
public sealed class ScanOptions
{
    public int MaxDepth { get; set; } = 6;

    /// <summary>
    /// The collection expression creates a new three-entry list for each ScanOptions. Adding a name
    /// to one instance's list does not change the defaults of another instance.
    /// </summary>
    public List<string> IgnoredDirectoryNames { get; set; } = ["node_modules", "bin", "obj"];

    public bool DescendIntoRepositories { get; set; }

    public bool IncludeBareRepositories { get; set; }

    public bool FollowSymbolicLinks { get; set; }

    public int MaxVisitedDirectories { get; set; } = 50_000;

    /// <summary>
    /// ToList builds a new list with the same strings in the same order, so adding or removing
    /// names on the copy leaves the original's list unchanged. An empty list copies to a new empty
    /// list.
    /// </summary>
    public ScanOptions Clone() => new ScanOptions
    {
        MaxDepth = MaxDepth,
        IgnoredDirectoryNames = IgnoredDirectoryNames.ToList(),
        DescendIntoRepositories = DescendIntoRepositories,
        IncludeBareRepositories = IncludeBareRepositories,
        FollowSymbolicLinks = FollowSymbolicLinks,
        MaxVisitedDirectories = MaxVisitedDirectories,
    };
}

[DeepClone]
public sealed class ConcurrencyOptions
{
    public int LocalParallelism { get; set; }

    public int NetworkParallelism { get; set; }

    public bool AutoRefreshEnabled { get; set; }

    public int AutoFetchIntervalMinutes { get; set; }

    public int AutoRefreshIntervalSeconds { get; set; } = 30;

    public int BackgroundFetchTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// All six members are ints or bools, so plain assignment is a complete copy and no nested
    /// cloning is needed.
    /// </summary>
    public ConcurrencyOptions Clone() => new ConcurrencyOptions
    {
        LocalParallelism = LocalParallelism,
        NetworkParallelism = NetworkParallelism,
        AutoRefreshEnabled = AutoRefreshEnabled,
        AutoFetchIntervalMinutes = AutoFetchIntervalMinutes,
        AutoRefreshIntervalSeconds = AutoRefreshIntervalSeconds,
        BackgroundFetchTimeoutSeconds = BackgroundFetchTimeoutSeconds,
    };
}

[DeepClone]
public sealed class UiOptions
{
    public ThemePreference Theme { get; set; } = ThemePreference.Dark;

    public string? Language { get; set; }

    public bool ShowOutputPanel { get; set; }

    public bool ShowSidebar { get; set; } = true;

    public bool ShowHistoryDetail { get; set; } = true;

    public bool ShowChangesList { get; set; } = true;

    public double SidebarWidth { get; set; } = 260d;

    public double OutputPanelHeight { get; set; } = 300d;

    public double HistoryDetailWidth { get; set; } = 300d;

    public double HistoryDetailMetaHeight { get; set; } = 160d;

    public double HistoryDetailFileListHeight { get; set; } = 120d;

    public double ChangesListWidth { get; set; } = 340d;

    public double WindowWidth { get; set; } = 1280d;

    public double WindowHeight { get; set; } = 800d;

    public bool WindowMaximized { get; set; }

    public int DiffContextLines { get; set; } = 3;

    public bool DiffIgnoreWhitespace { get; set; }

    public bool DiffSideBySide { get; set; }

    public bool DiffWordLevel { get; set; } = true;

    public bool DiffWrapLines { get; set; }

    public bool DiffShowChangesOnly { get; set; }

    public bool DiffShowLineDiffBar { get; set; }

    public int HistoryPageSize { get; set; } = 200;

    public bool ConfirmDestructiveOperations { get; set; } = true;

    public bool AllowAmendPublishedCommits { get; set; }

    public bool EnableVisualEffects { get; set; } = true;

    public bool EnableLiveBackdrop { get; set; } = true;

    public bool ReduceMotion { get; set; } = true;

    public string? WallpaperPath { get; set; }

    public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.MinimizeToTray;

    public bool SetupWizardCompleted { get; set; }

    public double UiFontSize { get; set; } = 12d;

    public double SidebarFontSize { get; set; } = 11d;

    public double ContentFontSize { get; set; } = 12d;

    public double MonoFontSize { get; set; } = 12d;

    public bool AutoRefreshHintDismissed { get; set; }

    public string FilesSortColumn { get; set; } = "Name";

    public bool FilesSortDescending { get; set; }

    public double FilesSizeColumnWidth { get; set; } = 110d;

    public double FilesModifiedColumnWidth { get; set; } = 140d;

    /// <summary>
    /// Every member is assigned directly with no nested Clone call. This gives an independent copy
    /// only while each member stays a value or an immutable reference such as a string. A member
    /// that holds a mutable object or a list would need its own copy here, like
    /// ScanOptions.IgnoredDirectoryNames.
    /// </summary>
    public UiOptions Clone() => new UiOptions
    {
        Theme = Theme,
        Language = Language,
        ShowOutputPanel = ShowOutputPanel,
        ShowSidebar = ShowSidebar,
        ShowHistoryDetail = ShowHistoryDetail,
        ShowChangesList = ShowChangesList,
        SidebarWidth = SidebarWidth,
        OutputPanelHeight = OutputPanelHeight,
        HistoryDetailWidth = HistoryDetailWidth,
        HistoryDetailMetaHeight = HistoryDetailMetaHeight,
        HistoryDetailFileListHeight = HistoryDetailFileListHeight,
        ChangesListWidth = ChangesListWidth,
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
        WindowMaximized = WindowMaximized,
        DiffContextLines = DiffContextLines,
        DiffIgnoreWhitespace = DiffIgnoreWhitespace,
        DiffSideBySide = DiffSideBySide,
        DiffWordLevel = DiffWordLevel,
        DiffWrapLines = DiffWrapLines,
        DiffShowChangesOnly = DiffShowChangesOnly,
        DiffShowLineDiffBar = DiffShowLineDiffBar,
        HistoryPageSize = HistoryPageSize,
        ConfirmDestructiveOperations = ConfirmDestructiveOperations,
        AllowAmendPublishedCommits = AllowAmendPublishedCommits,
        EnableVisualEffects = EnableVisualEffects,
        EnableLiveBackdrop = EnableLiveBackdrop,
        ReduceMotion = ReduceMotion,
        WallpaperPath = WallpaperPath,
        CloseBehavior = CloseBehavior,
        SetupWizardCompleted = SetupWizardCompleted,
        UiFontSize = UiFontSize,
        SidebarFontSize = SidebarFontSize,
        ContentFontSize = ContentFontSize,
        MonoFontSize = MonoFontSize,
        AutoRefreshHintDismissed = AutoRefreshHintDismissed,
        FilesSortColumn = FilesSortColumn,
        FilesSortDescending = FilesSortDescending,
        FilesSizeColumnWidth = FilesSizeColumnWidth,
        FilesModifiedColumnWidth = FilesModifiedColumnWidth,
    };
}

[DeepClone]
public sealed class LogOptions
{
    public int InMemoryEntryLimit { get; set; } = 2000;

    public bool WriteToFile { get; set; } = true;

    public int MaxFileSizeMegabytes { get; set; } = 16;

    public int RetainedFileCount { get; set; } = 5;

    public bool IncludeCommandOutput { get; set; } = true;

    /// <summary>
    /// The five members are ints and bools, so direct assignment copies them completely.
    /// </summary>
    public LogOptions Clone() => new LogOptions
    {
        InMemoryEntryLimit = InMemoryEntryLimit,
        WriteToFile = WriteToFile,
        MaxFileSizeMegabytes = MaxFileSizeMegabytes,
        RetainedFileCount = RetainedFileCount,
        IncludeCommandOutput = IncludeCommandOutput,
    };
}

[DeepClone]
public sealed class PushOptions
{
    /// <summary>
    /// Being a const, this value is compiled into every assembly that references it, so changing it
    /// means rebuilding those assemblies too.
    /// </summary>
    public const int MaxHistoryEntries = 15;

    public bool RememberLastUsed { get; set; } = true;

    public PushLastUsed LastUsed { get; set; } = new PushLastUsed();

    public PushHistoryOptions History { get; set; } = new PushHistoryOptions();

    /// <summary>
    /// LastUsed and History are cloned rather than shared, so changing the copy's remembered push
    /// choices or history does not show up in the original.
    /// </summary>
    public PushOptions Clone() => new PushOptions
    {
        RememberLastUsed = RememberLastUsed,
        LastUsed = LastUsed.Clone(),
        History = History.Clone(),
    };
}

[DeepClone]
public sealed class PushLastUsed
{
    public string Mode { get; set; } = string.Empty;

    public string? Remote { get; set; }

    public string TargetSource { get; set; } = "currentBranch";

    public string? TargetBranch { get; set; }

    public string? DirectTemplate { get; set; }

    public string? ReviewTemplate { get; set; }

    public bool Atomic { get; set; }

    public bool NoThin { get; set; }

    public bool DryRun { get; set; }

    public bool SetUpstream { get; set; }

    public bool PushTags { get; set; }

    public string? Reviewers { get; set; }

    public string? CarbonCopies { get; set; }

    public string? Hashtags { get; set; }

    public string? Labels { get; set; }

    public string? Notify { get; set; }

    public string? NotifyTo { get; set; }

    public string? NotifyCc { get; set; }

    public string? NotifyBcc { get; set; }

    public bool WorkInProgress { get; set; }

    public bool ReadyForReview { get; set; }

    public bool Private { get; set; }

    public bool RemovePrivate { get; set; }

    public bool PublishComments { get; set; }

    public bool Merged { get; set; }

    public bool Edit { get; set; }

    public bool SkipValidation { get; set; }

    public string? ExtraPushOptions { get; set; }

    /// <summary>
    /// The members are strings and bools, so direct assignment gives a copy that is independent of
    /// the source. Any property added to PushLastUsed must also be added here, or the clone falls
    /// back to its initializer default, such as "currentBranch" for TargetSource.
    /// </summary>
    public PushLastUsed Clone() => new PushLastUsed
    {
        Mode = Mode,
        Remote = Remote,
        TargetSource = TargetSource,
        TargetBranch = TargetBranch,
        DirectTemplate = DirectTemplate,
        ReviewTemplate = ReviewTemplate,
        Atomic = Atomic,
        NoThin = NoThin,
        DryRun = DryRun,
        SetUpstream = SetUpstream,
        PushTags = PushTags,
        Reviewers = Reviewers,
        CarbonCopies = CarbonCopies,
        Hashtags = Hashtags,
        Labels = Labels,
        Notify = Notify,
        NotifyTo = NotifyTo,
        NotifyCc = NotifyCc,
        NotifyBcc = NotifyBcc,
        WorkInProgress = WorkInProgress,
        ReadyForReview = ReadyForReview,
        Private = Private,
        RemovePrivate = RemovePrivate,
        PublishComments = PublishComments,
        Merged = Merged,
        Edit = Edit,
        SkipValidation = SkipValidation,
        ExtraPushOptions = ExtraPushOptions,
    };
}

[DeepClone]
public sealed class GerritOptions
{
    public string? BaseUrl { get; set; }

    public string? Username { get; set; }

    public bool AutoRefreshEnabled { get; set; }

    public int AutoRefreshIntervalSeconds { get; set; } = 60;

    public double DetailWidth { get; set; } = 380d;

    /// <summary>
    /// The initializer runs per instance, so every GerritOptions starts with its own empty list of
    /// saved queries.
    /// </summary>
    public List<GerritSavedQuery> SavedQueries { get; set; } = new List<GerritSavedQuery>();

    /// <summary>
    /// Clone gives the copy a new list through ToList, but unlike SavedQueries its entries are
    /// carried over as they are and are not cloned one by one.
    /// </summary>
    public List<GerritRecentReviewerSet> RecentReviewers { get; set; } = new List<GerritRecentReviewerSet>();

    /// <summary>
    /// The copy gets new lists, so adding or removing entries in one does not change the other;
    /// saved queries are cloned too, so editing one in the copy leaves the original.
    /// </summary>
    public GerritOptions Clone() => new GerritOptions
    {
        BaseUrl = BaseUrl,
        Username = Username,
        AutoRefreshEnabled = AutoRefreshEnabled,
        AutoRefreshIntervalSeconds = AutoRefreshIntervalSeconds,
        DetailWidth = DetailWidth,
        SavedQueries = SavedQueries.Select(query => query.Clone()).ToList(),
        RecentReviewers = RecentReviewers.ToList(),
    };
}

[DeepClone]
public sealed class GerritSavedQuery
{
    public string Name { get; set; } = "";

    public string Query { get; set; } = "";

    /// <summary>
    /// Name and Query start as empty strings rather than null. Clone copies the strings directly
    /// because they are immutable.
    /// </summary>
    public GerritSavedQuery Clone() => new GerritSavedQuery
    {
        Name = Name,
        Query = Query,
    };
}
