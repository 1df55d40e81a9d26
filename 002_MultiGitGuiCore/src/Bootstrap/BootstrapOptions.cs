/*
 * Reads the start-up arguments left to right in one pass into options whose properties are fixed
 * after creation; when a switch repeats, the later value wins.
 */
namespace MultiGitGui.Core.Bootstrap;

/// <summary>
/// The start-up switches that decide where the data lives: <c>--data-dir PATH</c> (or
/// <c>--data-dir=PATH</c>), <c>--portable</c> and <c>--reset-settings</c>. Anything else is kept
/// in <see cref="UnknownArguments"/> for the storage diagnostics.
/// </summary>
public sealed class BootstrapOptions
{
    public string? DataDirectory { get; init; }

    public bool ForcePortable { get; init; }

    public bool ResetSettings { get; init; }

    public IReadOnlyList<string> UnknownArguments { get; init; } = [];

    public static BootstrapOptions Parse(IReadOnlyList<string> args)
    {
        string? dataDirectory = null;
        var portable = false;
        var reset = false;
        var unknown = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // The bounds check sends a trailing --data-dir with no value to the unknown list
            // instead of reading past the end: for the arguments [--data-dir], UnknownArguments is
            // [--data-dir].
            if (arg == "--data-dir" && i + 1 < args.Count)
            {
                // The pre-increment uses up the value, so the loop does not test it as a switch
                // too.
                dataDirectory = args[++i];
            }
            else if (arg.StartsWith("--data-dir=", StringComparison.Ordinal))
            {
                // For example, --data-dir=D:\data gives D:\data; the text after the first equals
                // sign is kept whole.
                dataDirectory = arg["--data-dir=".Length..];
            }
            else if (arg == "--portable")
            {
                portable = true;
            }
            else if (arg == "--reset-settings")
            {
                reset = true;
            }
            else
            {
                unknown.Add(arg);
            }
        }

        return new BootstrapOptions
        {
            DataDirectory = dataDirectory,
            ForcePortable = portable,
            ResetSettings = reset,
            UnknownArguments = unknown,
        };
    }
}
