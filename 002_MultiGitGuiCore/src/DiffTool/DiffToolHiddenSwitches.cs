/*
 * Pulls the --theme and --data-dir switches out of an argument list and returns every other word
 * in its original order. Each switch works in the spaced form --theme dark or the joined form
 * --theme=dark. The last occurrence of each switch wins, and an empty or whitespace data directory
 * becomes null.
 */
using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.DiffTool;

public static class DiffToolHiddenSwitches
{
    public const string ThemeOption = "--theme";
    public const string DataDirOption = "--data-dir";

    public static List<string> Strip(IReadOnlyList<string> args, out string? theme, out string? dataDirectory)
    {
        theme = null;
        dataDirectory = null;
        var remaining = new List<string>(args.Count);
        for (var index = 0; index < args.Count; index++)
        {
            string current = args[index];
            if (TryReadValueOption(args, ref index, current, ThemeOption, out string? themeValue))
            {
                theme = themeValue;
                continue;
            }

            if (TryReadValueOption(args, ref index, current, DataDirOption, out string? dataDirValue))
            {
                dataDirectory = string.IsNullOrWhiteSpace(dataDirValue) ? null : dataDirValue;
                continue;
            }

            remaining.Add(current);
        }

        return remaining;
    }

    private static bool TryReadValueOption(
        IReadOnlyList<string> args,
        ref int index,
        string current,
        string name,
        out string? value)
    {
        if (string.Equals(current, name, StringComparison.Ordinal))
        {
            // The next word is consumed as the value even if it starts with --; a trailing switch
            // with no value still counts as matched and yields null.
            if (index + 1 < args.Count)
            {
                value = args[index + 1];
                // Advancing index here, plus the caller's loop increment, skips the consumed
                // value.
                index++;
                return true;
            }

            value = null;
            return true;
        }

        string prefix = name + "=";
        if (current.StartsWith(prefix, StringComparison.Ordinal))
        {
            // --theme= gives an empty string, which Strip keeps for the theme but turns into null
            // for the data directory.
            value = current[prefix.Length..];
            return true;
        }

        value = null;
        return false;
    }
}
