/*
 * Turns a Gerrit account record into display text. Both public methods take the first field with
 * text among display name, name, username and email as the primary name. If none has text, they
 * use the account id when it is positive, and otherwise return an empty string. Format then adds
 * the username and the email in parentheses, but only those not already inside the primary name
 * and not repeating each other (case ignored). Nick returns only the primary name or the id
 * fallback.
 */
using System.Collections.Generic;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// Formats Gerrit <c>userInfo</c> (reviewer / uploader): primary name first,
/// then distinguishing emails or usernames in parentheses.
/// </summary>
public static class GerritAccountFormatter
{
    /// <summary>Formats an account for menus and reviewer lists.</summary>
    public static string Format(GerritAccountInfo? account)
    {
        if (account is null)
        {
            return string.Empty;
        }

        string primary = PrimaryName(account);
        if (string.IsNullOrEmpty(primary))
        {
            // With no usable name field, a positive id such as 42 becomes "42"; zero or a negative
            // id gives an empty string, so no empty parentheses are ever produced.
            return account.AccountId > 0 ? account.AccountId.ToString() : string.Empty;
        }

        List<string> extras = new();
        // Username is appended before email, which fixes their order inside the parentheses.
        AppendExtra(extras, account.Username, primary);
        AppendExtra(extras, account.Email, primary);

        return extras.Count == 0 ? primary : $"{primary} ({string.Join(", ", extras)})";
    }

    /// <summary>Short name for log lines.</summary>
    public static string Nick(GerritAccountInfo? account)
    {
        if (account is null)
        {
            return string.Empty;
        }

        string primary = PrimaryName(account);
        if (!string.IsNullOrEmpty(primary))
        {
            return primary;
        }

        return account.AccountId > 0 ? account.AccountId.ToString() : string.Empty;
    }

    private static string PrimaryName(GerritAccountInfo account) =>
        FirstNonEmpty(account.DisplayName, account.Name, account.Username, account.Email);

    private static void AppendExtra(List<string> extras, string? value, string primary)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string trimmed = value.Trim();
        // This is a containment test, not an equality test: with primary "Build Bot", a username
        // "bot" is dropped. A primary taken from Username or Email therefore never repeats itself.
        if (ContainsIgnoreCase(primary, trimmed))
        {
            return;
        }

        // Skips a value equal to one already added, case ignored, such as an email that matches
        // the username.
        if (extras.Exists(e => string.Equals(e, trimmed, System.StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        extras.Add(trimmed);
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static bool ContainsIgnoreCase(string haystack, string needle) =>
        haystack.Contains(needle, System.StringComparison.OrdinalIgnoreCase);
}
