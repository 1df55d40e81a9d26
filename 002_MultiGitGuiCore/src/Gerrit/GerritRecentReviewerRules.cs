/*
 * Keeps per-Gerrit-server lists of recently chosen reviewers, newest first, and picks the ones
 * that fit a two-row chip strip. Server URLs are normalized through
 * SettingsStore.NormalizeGerritUrl and deduplicated. Account lists drop non-positive and repeated
 * ids, are capped at MaxCount, and have every entry rebuilt by Copy so nick and display name are
 * filled. Record moves new selections to the front, ReplaceUrl writes one server's list back at
 * the head of the sets, and TrimToTwoRows keeps the leading reviewers whose estimated chip widths
 * fit.
 */
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Gerrit;

public static class GerritRecentReviewerRules
{
    public const int MaxCount = 10;
    public const int MaxRows = 2;
    public const double ChipMaxWidth = 160;
    public const double ChipHorizontalPadding = 24;
    public const double ChipSpacing = 8;
    public const double AvailableWidth = 532;
    public const double DefaultFontSize = 12;

    public static GerritRecentReviewer FromAccount(GerritAccountInfo account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return Copy(new GerritRecentReviewer
        {
            AccountId = account.AccountId,
            Nick = GerritAccountFormatter.Nick(account),
            DisplayName = GerritAccountFormatter.Format(account)
        });
    }

    /// <summary>
    /// The first set for a URL wins. Because the URL is marked seen before its accounts are
    /// checked, a later duplicate is skipped even when the first set is dropped for having no valid
    /// accounts.
    /// </summary>
    public static List<GerritRecentReviewerSet> Normalize(IEnumerable<GerritRecentReviewerSet>? sets)
    {
        var result = new List<GerritRecentReviewerSet>();
        if (sets is null)
            return result;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var set in sets)
        {
            var baseUrl = SettingsStore.NormalizeGerritUrl(set.BaseUrl);
            if (baseUrl is null || !seen.Add(baseUrl))
                continue;
            var accounts = NormalizeAccounts(set.Accounts);
            if (accounts.Count != 0)
                result.Add(new GerritRecentReviewerSet { BaseUrl = baseUrl, Accounts = accounts });
        }
        return result;
    }

    public static List<GerritRecentReviewer> NormalizeAccounts(
        IEnumerable<GerritRecentReviewer>? accounts)
    {
        var result = new List<GerritRecentReviewer>();
        if (accounts is null)
            return result;
        var ids = new HashSet<int>();
        foreach (var account in accounts)
        {
            // The first occurrence of an id keeps its position, so order stays newest first.
            if (account.AccountId <= 0 || !ids.Add(account.AccountId))
                continue;
            result.Add(Copy(account));
            if (result.Count >= MaxCount)
                break;
        }
        return result;
    }

    public static List<GerritRecentReviewer> Record(
        IEnumerable<GerritRecentReviewer>? existingNewestFirst,
        IEnumerable<GerritRecentReviewer> selectedTopToBottom)
    {
        ArgumentNullException.ThrowIfNull(selectedTopToBottom);
        var result = NormalizeAccounts(existingNewestFirst);
        foreach (var selected in selectedTopToBottom)
        {
            if (selected.AccountId <= 0)
                continue;
            // Each selection is removed and then reinserted at the front, so the last one selected
            // ends up first. For example, existing [A,B] with selected [B,C] gives [B,A] and then
            // [C,B,A].
            var snapshot = Copy(selected);
            result.RemoveAll(x => x.AccountId == snapshot.AccountId);
            result.Insert(0, snapshot);
        }
        // The existing list is already capped, but the insertions can push it past MaxCount, so
        // the oldest entries are dropped from the end.
        while (result.Count > MaxCount)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    public static List<GerritRecentReviewer> AccountsForUrl(
        IEnumerable<GerritRecentReviewerSet>? sets,
        string? baseUrl)
    {
        var url = SettingsStore.NormalizeGerritUrl(baseUrl);
        if (url is null)
            return [];
        var set = Normalize(sets).FirstOrDefault(x => string.Equals(
            x.BaseUrl,
            url,
            StringComparison.Ordinal));
        return set is null ? [] : NormalizeAccounts(set.Accounts);
    }

    public static List<GerritRecentReviewerSet> ReplaceUrl(
        IEnumerable<GerritRecentReviewerSet>? sets,
        string? baseUrl,
        IReadOnlyList<GerritRecentReviewer> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        var url = SettingsStore.NormalizeGerritUrl(baseUrl);
        var result = Normalize(sets);
        if (url is null)
            return result;
        // If the new accounts list is empty, this removes the URL's set and adds nothing back.
        // Otherwise the set is moved to the front.
        result.RemoveAll(set => string.Equals(set.BaseUrl, url, StringComparison.Ordinal));
        var normalized = NormalizeAccounts(accounts);
        if (normalized.Count > 0)
        {
            result.Insert(0, new GerritRecentReviewerSet
            {
                BaseUrl = url,
                Accounts = normalized
            });
        }
        return result;
    }

    public static List<GerritRecentReviewer> TrimToTwoRows(
        IReadOnlyList<GerritRecentReviewer> newestFirst,
        double fontSize,
        double availableWidth = AvailableWidth)
    {
        ArgumentNullException.ThrowIfNull(newestFirst);
        var accounts = NormalizeAccounts(newestFirst);
        // Non-positive sizes or widths fall back to the defaults instead of failing.
        var size = fontSize > 0 ? fontSize : DefaultFontSize;
        var width = availableWidth > 0 ? availableWidth : AvailableWidth;
        return KeepFittingTwoRows(
            accounts,
            item => EstimateChipWidth(item.Nick, size),
            width);
    }

    public static List<T> KeepFittingTwoRows<T>(
        IReadOnlyList<T> newestFirst,
        Func<T, double> chipWidth,
        double availableWidth,
        double spacing = ChipSpacing,
        int maxRows = MaxRows)
    {
        ArgumentNullException.ThrowIfNull(newestFirst);
        ArgumentNullException.ThrowIfNull(chipWidth);
        if (newestFirst.Count == 0 || maxRows <= 0 || availableWidth <= 0)
            return [];
        var result = new List<T>();
        var left = 0d;
        var row = 1;
        foreach (var item in newestFirst)
        {
            var width = Math.Max(0, chipWidth(item));
            // A row wraps only if it already holds a chip, so a chip wider than the row still sits
            // alone. With 532 width, 160-wide chips and spacing 8, row one fills at 496. The
            // fourth chip would reach 664, so it wraps, and the seventh would start row three, so
            // six are kept.
            if (left > 0 && left + spacing + width > availableWidth)
            {
                row++;
                left = 0;
            }
            // Stopping here keeps the result a newest-first prefix. A later, narrower chip is
            // never pulled forward.
            if (row > maxRows)
                break;
            result.Add(item);
            left += (left > 0 ? spacing : 0) + width;
        }
        return result;
    }

    public static double EstimateChipWidth(string? nick, double fontSize)
    {
        var size = fontSize > 0 ? fontSize : DefaultFontSize;
        var text = nick ?? string.Empty;
        var estimated = 0d;
        foreach (var ch in text)
            estimated += char.IsAscii(ch) ? 0.6 : 1;
        // ASCII characters count as 0.6 em and others as a full em, plus padding. For example,
        // "alice" at size 12 gives 5 × 0.6 × 12 + 24 = 60, and the result is clamped to the range
        // 24 to 160.
        estimated = estimated * size + ChipHorizontalPadding;
        return Math.Min(ChipMaxWidth, Math.Max(ChipHorizontalPadding, estimated));
    }

    private static GerritRecentReviewer Copy(GerritRecentReviewer item)
    {
        var nick = item.Nick?.Trim() ?? "";
        var display = item.DisplayName?.Trim() ?? "";
        // The fallback order is trimmed nick, then display name, then the account id as text.
        if (nick.Length == 0)
            nick = display.Length > 0 ? display : item.AccountId.ToString();
        if (display.Length == 0)
            display = nick;
        return new GerritRecentReviewer
        {
            AccountId = item.AccountId,
            Nick = nick,
            DisplayName = display
        };
    }
}
