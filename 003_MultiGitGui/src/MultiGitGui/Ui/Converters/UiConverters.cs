/*
 * Holds static value converters for Avalonia bindings, turning counts, flags, nulls, timestamps,
 * sizes and model enums into text, brushes, font weights and layout values. Every converter that
 * yields a themed brush calls ResolveBrush at conversion time. That method looks the key up in the
 * running application's resources for the active theme variant, and falls back to a fixed brush
 * when no application or matching brush exists. Display text comes from Loc, so labels follow the
 * current localization.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;
using AvControls = Avalonia.Controls;

namespace MultiGitGui.Ui.Converters;

public static class UiConverters
{
    /// <summary>
    /// Fallback brushes are created once and the same instances are returned on every miss. The
    /// ARGB ones carry partial alpha so they tint whatever lies beneath.
    /// </summary>
    private static readonly IBrush FallbackAdded = new SolidColorBrush(Color.FromRgb(0x22, 0x9C, 0x55));
    private static readonly IBrush FallbackRemoved = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly IBrush FallbackModified = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
    private static readonly IBrush FallbackAccent = new SolidColorBrush(Color.FromRgb(0x08, 0x91, 0xB2));
    private static readonly IBrush FallbackMuted = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
    private static readonly IBrush FallbackAddedFill = new SolidColorBrush(Color.FromArgb(0x33, 0x22, 0xC5, 0x5E));
    private static readonly IBrush FallbackRemovedFill = new SolidColorBrush(Color.FromArgb(0x33, 0xDC, 0x26, 0x26));
    private static readonly IBrush FallbackPressedOverlay = new SolidColorBrush(Color.FromArgb(0x22, 0x00, 0x00, 0x00));
    private static readonly IBrush FallbackAccentSubtle = new SolidColorBrush(Color.FromArgb(0x28, 0x08, 0x91, 0xB2));
    private static readonly IBrush FallbackConflictFill = new SolidColorBrush(Color.FromArgb(0x40, 0xC2, 0x41, 0x0C));

    /// <summary>
    /// Callers can rely on a non-null brush for every key, known or not.
    /// </summary>
    public static IBrush ResolveBrush(string key)
    {
        // With no Application.Current the null-conditional yields null, the comparison with true
        // fails, and the fallback path is taken. A resource that exists but is not an IBrush also
        // falls through.
        if (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var resource) == true &&
            resource is IBrush brush)
        {
            return brush;
        }

        // Unrecognised keys resolve to the muted fallback rather than null.
        return key switch
        {
            "MggRemovedBrush" => FallbackRemoved,
            "MggAddedBrush" => FallbackAdded,
            "MggModifiedBrush" => FallbackModified,
            "MggAccentBrush" => FallbackAccent,
            "MggMutedBrush" => FallbackMuted,
            "MggAddedFillBrush" => FallbackAddedFill,
            "MggRemovedFillBrush" => FallbackRemovedFill,
            "MggPressedOverlayBrush" => FallbackPressedOverlay,
            "MggAccentSubtleBrush" => FallbackAccentSubtle,
            "MggConflictFillBrush" => FallbackConflictFill,
            _ => FallbackMuted
        };
    }

    /// <summary>
    /// Uses the invariant culture, so 1234 renders as "1234" with no group separator, while 0
    /// renders as nothing.
    /// </summary>
    public static readonly IValueConverter ZeroToEmpty = new FuncValueConverter<int, string>(value =>
        value == 0 ? string.Empty : value.ToString(CultureInfo.InvariantCulture));

    public static readonly IValueConverter IsNotZero = new FuncValueConverter<int, bool>(value => value != 0);
    public static readonly IValueConverter IsZero = new FuncValueConverter<int, bool>(value => value == 0);

    /// <summary>
    /// False yields a transparent brush, not null, so the bound property always receives a value.
    /// </summary>
    public static readonly IValueConverter FailureForeground = new FuncValueConverter<bool, IBrush>(isFailure =>
        isFailure ? ResolveBrush("MggRemovedBrush") : (IBrush)Brushes.Transparent);

    public static readonly IValueConverter NotNull = new FuncValueConverter<object?, bool>(value => value != null);
    public static readonly IValueConverter IsNull = new FuncValueConverter<object?, bool>(value => value == null);
    /// <summary>
    /// Null and "" both count as empty; whitespace-only strings do not.
    /// </summary>
    public static readonly IValueConverter IsNullOrEmptyString = new FuncValueConverter<string?, bool>(value => string.IsNullOrEmpty(value));
    public static readonly IValueConverter IsNotEmptyString = new FuncValueConverter<string?, bool>(value => !string.IsNullOrEmpty(value));

    public static readonly IValueConverter BoldWhenTrue = new FuncValueConverter<bool, FontWeight>(value =>
        value ? FontWeight.SemiBold : FontWeight.Normal);

    public static readonly IValueConverter TextWrapping = new FuncValueConverter<bool, Avalonia.Media.TextWrapping>(value =>
        value ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap);

    /// <summary>
    /// Picks the coarsest unit below its limit. At 90 seconds TotalSeconds is 90, so the seconds
    /// branch fails; TotalMinutes is 1.5, so the minutes text gets 1. At 23h59m it gets 23 hours,
    /// and at 45 days it shows a date instead.
    /// </summary>
    public static readonly IValueConverter RelativeTime = new FuncValueConverter<DateTimeOffset?, string>(value =>
    {
        // A missing timestamp shows nothing rather than a duration.
        if (value == null) return string.Empty;

        var timestamp = value.Value;
        var elapsed = DateTimeOffset.Now - timestamp;
        // A timestamp in the future would give a negative span; clamping makes it read as 0
        // seconds.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

        // Each count is truncated by the int cast, never rounded up: 59.9 seconds gives 59.
        return elapsed.TotalSeconds < 60
            ? Loc.Format("RelativeTimeSeconds", (int)elapsed.TotalSeconds)
            : elapsed.TotalMinutes < 60
                ? Loc.Format("RelativeTimeMinutes", (int)elapsed.TotalMinutes)
                : elapsed.TotalHours < 24
                    ? Loc.Format("RelativeTimeHours", (int)elapsed.TotalHours)
                    : elapsed.TotalDays < 30
                        ? Loc.Format("RelativeTimeDays", (int)elapsed.TotalDays)
                        : timestamp.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
    });

    /// <summary>
    /// Converts to local time and uses a 24-hour clock; null gives an empty string.
    /// </summary>
    public static readonly IValueConverter AbsoluteTime = new FuncValueConverter<DateTimeOffset?, string>(value =>
        value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? string.Empty);

    /// <summary>
    /// Null handling and unit choice are left to ByteSizeText.Format.
    /// </summary>
    public static readonly IValueConverter ByteSize = new FuncValueConverter<long?, string>(value =>
        ByteSizeText.Format(value));

    /// <summary>
    /// Kinds not listed, such as context lines, get null so no background is drawn.
    /// </summary>
    public static readonly IValueConverter DiffRowBackground = new FuncValueConverter<DiffRowKind, IBrush?>(kind => kind switch
    {
        DiffRowKind.Added => ResolveBrush("MggAddedFillBrush"),
        DiffRowKind.Removed => ResolveBrush("MggRemovedFillBrush"),
        DiffRowKind.FileHeader => ResolveBrush("MggPressedOverlayBrush"),
        DiffRowKind.HunkHeader => ResolveBrush("MggAccentSubtleBrush"),
        _ => null
    });

    /// <summary>
    /// Every kind maps to exactly one character, so the gutter text has the same length on each
    /// row.
    /// </summary>
    public static readonly IValueConverter DiffRowGutter = new FuncValueConverter<DiffRowKind, string>(kind => kind switch
    {
        DiffRowKind.Added => "+",
        DiffRowKind.Removed => "-",
        DiffRowKind.NoNewline => "\\",
        _ => " "
    });

    /// <summary>
    /// Rows of kinds not listed return null and stay unfilled.
    /// </summary>
    public static readonly IValueConverter MergeEditorPaneRowBackground = new FuncValueConverter<MergeEditorPaneRowKind, IBrush?>(kind => kind switch
    {
        MergeEditorPaneRowKind.Ours => ResolveBrush("MggAddedFillBrush"),
        MergeEditorPaneRowKind.Theirs => ResolveBrush("MggRemovedFillBrush"),
        MergeEditorPaneRowKind.Base => ResolveBrush("MggAccentSubtleBrush"),
        MergeEditorPaneRowKind.CurrentConflict => ResolveBrush("MggConflictFillBrush"),
        _ => null
    });

    /// <summary>
    /// Running and Preflight share the accent brush, and Skipped and Canceled share the muted one.
    /// Pending has no case and gets null, even though OperationStateLabel gives it text.
    /// </summary>
    public static readonly IValueConverter OperationStateBrush = new FuncValueConverter<RepositoryOperationState, IBrush?>(state => state switch
    {
        RepositoryOperationState.Success => ResolveBrush("MggAddedBrush"),
        RepositoryOperationState.Skipped => ResolveBrush("MggMutedBrush"),
        RepositoryOperationState.Failed => ResolveBrush("MggRemovedBrush"),
        RepositoryOperationState.RequiresAttention => ResolveBrush("MggModifiedBrush"),
        RepositoryOperationState.Canceled => ResolveBrush("MggMutedBrush"),
        RepositoryOperationState.Running or RepositoryOperationState.Preflight => ResolveBrush("MggAccentBrush"),
        _ => null
    });

    /// <summary>
    /// Undefined enum values produce an empty label instead of throwing.
    /// </summary>
    public static readonly IValueConverter OperationStateLabel = new FuncValueConverter<RepositoryOperationState, string>(state => state switch
    {
        RepositoryOperationState.Success => Loc.Get("SummarySucceeded"),
        RepositoryOperationState.Skipped => Loc.Get("SummarySkipped"),
        RepositoryOperationState.Failed => Loc.Get("SummaryFailed"),
        RepositoryOperationState.RequiresAttention => Loc.Get("SummaryNeedsAttention"),
        RepositoryOperationState.Canceled => Loc.Get("SummaryCanceled"),
        RepositoryOperationState.Running => Loc.Get("StatusRunningLabel"),
        RepositoryOperationState.Preflight => Loc.Get("SummaryPreflight"),
        RepositoryOperationState.Pending => Loc.Get("SummaryPending"),
        _ => string.Empty
    });

    /// <summary>
    /// Ignored and Untracked are drawn alike; any other value gets no brush.
    /// </summary>
    public static readonly IValueConverter ChangeAreaBrush = new FuncValueConverter<ChangeArea, IBrush?>(area => area switch
    {
        ChangeArea.Staged => ResolveBrush("MggAddedBrush"),
        ChangeArea.Conflicted => ResolveBrush("MggRemovedBrush"),
        ChangeArea.Ignored => ResolveBrush("MggMutedBrush"),
        ChangeArea.Untracked => ResolveBrush("MggMutedBrush"),
        ChangeArea.Unstaged => ResolveBrush("MggModifiedBrush"),
        _ => null
    });

    /// <summary>
    /// Any value other than Light or Dark, including undefined ones, is labelled as the system
    /// theme.
    /// </summary>
    public static readonly IValueConverter ThemeName = new FuncValueConverter<ThemePreference, string>(theme => theme switch
    {
        ThemePreference.Light => Loc.Get("ThemeLight"),
        ThemePreference.Dark => Loc.Get("ThemeDark"),
        _ => Loc.Get("ThemeSystem")
    });

    /// <summary>The label of a close behaviour: CloseBehaviorAsk, CloseBehaviorExit, CloseBehaviorMinimizeToTray.</summary>
    public static readonly IValueConverter CloseBehaviorName = new FuncValueConverter<CloseBehavior, string>(behavior =>
        Loc.Get("CloseBehavior" + behavior));

    /// <summary>
    /// Keeps the pixel width usable: -5 becomes 0, NaN or infinity becomes 0, and 120 stays 120
    /// pixels.
    /// </summary>
    public static readonly IValueConverter PixelGridLength = new FuncValueConverter<double, AvControls.GridLength>(value =>
        new AvControls.GridLength(double.IsFinite(value) ? Math.Max(0d, value) : 0d, AvControls.GridUnitType.Pixel));

    /// <summary>
    /// Adds a fixed 12-unit margin to one bound size, for example 8 becomes 20. A missing list, a
    /// count other than one, or a non-finite value gives just the 12.
    /// </summary>
    public static readonly IMultiValueConverter PopupShadowSpace = new FuncMultiValueConverter<double, double>(values =>
    {
        if (values == null || values.Count != 1 || !double.IsFinite(values[0]))
            return 12d;

        return values[0] + 12d;
    });

    /// <summary>
    /// Only the left side is set; top, right and bottom stay 0, and negative or non-finite indents
    /// become 0.
    /// </summary>
    public static readonly IValueConverter LeftIndent = new FuncValueConverter<double, Avalonia.Thickness>(value =>
        new Avalonia.Thickness(double.IsFinite(value) ? Math.Max(0d, value) : 0d, 0d, 0d, 0d));

    /// <summary>
    /// Empty or null keys return an empty string without calling Loc.Get.
    /// </summary>
    public static readonly IValueConverter Localize = new FuncValueConverter<string?, string>(key =>
        string.IsNullOrEmpty(key) ? string.Empty : Loc.Get(key));
}
