namespace MultiGitGui.Core.Git;

/// <summary>The result of validating a single value, with the reason when it was rejected.</summary>
public readonly record struct ValidationOutcome(bool IsValid, string? Error)
{
    /// <summary>The value is valid; <see cref="Error"/> is <c>null</c>.</summary>
    public static ValidationOutcome Valid => new(true, null);

    /// <summary>Wraps a rejection reason as an outcome.</summary>
    public static ValidationOutcome Invalid(string error) => new(false, error);

    /// <summary>
    /// Throws an <see cref="ArgumentException"/> for an invalid outcome and returns
    /// normally for a valid one.
    /// </summary>
    public void ThrowIfInvalid(string parameterName)
    {
        // A valid outcome never throws, whatever Error holds.
        if (!IsValid)
        {
            throw new ArgumentException(Error, parameterName);
        }
    }
}

/// <summary>
/// Pure validation of user-supplied git values: branch names, tag names, refs,
/// remote names, revisions, review option values and repository-relative paths.
/// </summary>
/// <remarks>
/// Everything here is deterministic and touches no git state, so it is safe and cheap
/// to call from every entry point.
/// </remarks>
public static class GitValidation
{
    /// <summary>
    /// <c>true</c> when the value starts with a dash and would therefore be parsed by git
    /// as an option rather than as a positional.
    /// </summary>
    public static bool LooksLikeOption(string value) => value.StartsWith('-');

    /// <summary>
    /// Validates a proposed <b>branch</b> name: non-empty, not option-like, and
    /// satisfying the shared ref component rules.
    /// </summary>
    public static ValidationOutcome ValidateBranchName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return ValidationOutcome.Invalid("The branch name is empty.");
        }

        // The trimmed value is only checked, never returned, so callers must trim the same way
        // before they use the name.
        var trimmed = name.Trim();

        // A leading '-' would make git read the name as a flag; it is checked before the ref rules
        // so this message wins.
        if (LooksLikeOption(trimmed))
        {
            return ValidationOutcome.Invalid("A branch name cannot start with '-'.");
        }

        return ValidateRefComponentRules(trimmed, "branch name");
    }

    /// <summary>
    /// Validates a proposed <b>tag</b> name against the same rules as
    /// <see cref="ValidateBranchName"/>, with its own messages.
    /// </summary>
    public static ValidationOutcome ValidateTagName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return ValidationOutcome.Invalid("The tag name is empty.");
        }

        var trimmed = name.Trim();

        return LooksLikeOption(trimmed)
            ? ValidationOutcome.Invalid("A tag name cannot start with '-'.")
            : ValidateRefComponentRules(trimmed, "tag name");
    }

    /// <summary>
    /// Validates a target ref. Besides the shared ref component rules, a target ref may
    /// not contain <c>%</c> or <c>:</c>.
    /// </summary>
    public static ValidationOutcome ValidateTargetRef(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return ValidationOutcome.Invalid("The target ref is empty.");
        }

        var trimmed = reference.Trim();

        if (LooksLikeOption(trimmed))
        {
            return ValidationOutcome.Invalid("A ref cannot start with '-'.");
        }

        // Review options are entered in their own fields, never appended to the ref.
        if (trimmed.Contains('%', StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid(
                "'%' is not allowed in a ref. Use the review options fields instead of "
                + "appending %topic=...");
        }

        // A ':' would turn the value into a refspec of its own.
        if (trimmed.Contains(':', StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid(
                "A target ref must not contain ':'; the refspec is built for you.");
        }

        return ValidateRefComponentRules(trimmed, "ref");
    }

    /// <summary>
    /// The rules every ref — branch, tag or target — must satisfy. Factored out so the
    /// same grammar backs <see cref="ValidateBranchName"/>, <see cref="ValidateTagName"/>
    /// and <see cref="ValidateTargetRef"/> without duplicating it.
    /// </summary>
    private static ValidationOutcome ValidateRefComponentRules(string value, string what)
    {
        // The order of these checks sets which message the user sees when a value breaks several
        // rules; "x/.lock" reports ".lock" rather than the leading-dot component.
        if (value.EndsWith(".lock", StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid($"A {what} cannot end with '.lock'.");
        }
        if (value.StartsWith('/') || value.EndsWith('/'))
        {
            return ValidationOutcome.Invalid($"A {what} cannot start or end with '/'.");
        }
        if (value.Contains("//", StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid($"A {what} cannot contain '//'.");
        }
        if (value.Contains("..", StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid($"A {what} cannot contain '..'.");
        }
        if (value.Contains("@{", StringComparison.Ordinal))
        {
            return ValidationOutcome.Invalid($"A {what} cannot contain '@{{'.");
        }
        // Only the bare "@" is rejected; "@" inside a longer name such as "user@host" passes.
        if (value == "@")
        {
            return ValidationOutcome.Invalid($"'@' is not a valid {what}.");
        }
        if (value.EndsWith('.'))
        {
            return ValidationOutcome.Invalid($"A {what} cannot end with '.'.");
        }

        // Every multi-character check above runs first, so an empty component here can only come
        // from a value such as "a//b" that reached this loop; in practice "//" and the leading or
        // trailing '/' were already rejected.
        foreach (var component in value.Split('/'))
        {
            if (component.Length == 0)
            {
                return ValidationOutcome.Invalid($"A {what} cannot contain an empty path component.");
            }
            // This catches hidden components such as "feature/.x", which the trailing-dot and
            // ".lock" checks above do not.
            if (component.StartsWith('.'))
            {
                return ValidationOutcome.Invalid($"No component of a {what} may start with '.'.");
            }
        }

        foreach (var character in value)
        {
            if (char.IsControl(character) || character == ' ')
            {
                return ValidationOutcome.Invalid(
                    $"A {what} cannot contain spaces or control characters.");
            }
            if (character is ':' or '*' or '?' or '[' or '\\' or '^' or '~' or '\u007F')
            {
                return ValidationOutcome.Invalid($"'{character}' is not allowed in a {what}.");
            }
        }

        return ValidationOutcome.Valid;
    }

    /// <summary>
    /// Validates a proposed remote name: letters, digits, '-', '_' and '.' only, not
    /// starting with '-'.
    /// </summary>
    public static ValidationOutcome ValidateRemoteName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return ValidationOutcome.Invalid("The remote name is empty.");
        }

        var trimmed = name.Trim();

        if (LooksLikeOption(trimmed))
        {
            return ValidationOutcome.Invalid("A remote name cannot start with '-'.");
        }
        foreach (var character in trimmed)
        {
            // char.IsLetterOrDigit is Unicode-aware, so non-ASCII letters and digits such as "é"
            // are accepted.
            if (!char.IsLetterOrDigit(character) && character is not ('-' or '.' or '_'))
            {
                return ValidationOutcome.Invalid(
                    "A remote name may only contain letters, digits, '-', '_' and '.'.");
            }
        }

        return ValidationOutcome.Valid;
    }

    /// <summary>
    /// Validates a Git revision expression that is given to git as a value (a commit
    /// hash, a ref, or a relative expression such as <c>HEAD~1</c>). Kept deliberately
    /// permissive because revision expressions legitimately contain such characters;
    /// the only hard rules are that it is non-empty, cannot be parsed as an option and
    /// holds no control characters.
    /// </summary>
    public static ValidationOutcome ValidateRevision(string revision)
    {
        if (string.IsNullOrWhiteSpace(revision))
        {
            return ValidationOutcome.Invalid("The revision is empty.");
        }

        var trimmed = revision.Trim();

        if (LooksLikeOption(trimmed))
        {
            return ValidationOutcome.Invalid("A revision cannot start with '-'.");
        }
        // '~', '^' and ':' are allowed on purpose so expressions such as "HEAD~1" or "main^2"
        // pass.
        if (trimmed.Any(char.IsControl))
        {
            return ValidationOutcome.Invalid("A revision cannot contain control characters.");
        }

        return ValidationOutcome.Valid;
    }

    /// <summary>
    /// Validates the value of a review option field.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An empty value is valid. Otherwise, after trimming, the value may not contain:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>ASCII control characters</description></item>
    ///   <item><description>a space</description></item>
    ///   <item><description><c>,</c></description></item>
    ///   <item><description><c>%</c></description></item>
    ///   <item><description>a tab</description></item>
    /// </list>
    /// </remarks>
    public static ValidationOutcome ValidateReviewOptionValue(string value, string fieldName)
    {
        // A blank field means the option is not set, so it is accepted rather than treated as an
        // error, unlike every other validator here.
        if (string.IsNullOrWhiteSpace(value))
        {
            return ValidationOutcome.Valid;
        }

        var trimmed = value.Trim();
        // Tabs are control characters, so a tab inside the value is reported here and the '\t'
        // entry below is never the one that fires.
        if (trimmed.Any(char.IsControl))
        {
            return ValidationOutcome.Invalid($"{fieldName} cannot contain control characters.");
        }
        // Each character is searched in turn, so the message names the first forbidden character
        // in this array order, not the first one in the value.
        foreach (var character in new[] { ' ', ',', '%', '\t' })
        {
            if (trimmed.Contains(character))
            {
                return ValidationOutcome.Invalid($"{fieldName} cannot contain '{(character == '\t' ? "tab" : character.ToString())}'.");
            }
        }

        return ValidationOutcome.Valid;
    }

    /// <summary>
    /// Validates a repository-relative path used by <c>reset -- &lt;path&gt;</c>.
    /// Backslashes are treated as '/'; empty values, option-like values, absolute paths
    /// and parent-directory escapes are rejected.
    /// </summary>
    public static ValidationOutcome ValidateRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return ValidationOutcome.Invalid("The path is empty.");
        }

        // Backslashes are converted before trimming and before every later check, so a
        // Windows-style "sub\file" is judged the same as "sub/file" and a leading '\' counts as a
        // leading '/'.
        var trimmed = path.Replace('\\', '/').Trim();

        if (LooksLikeOption(trimmed))
        {
            return ValidationOutcome.Invalid("A path cannot start with '-'.");
        }
        // The extra leading '/' test covers platforms where Path.IsPathRooted would not treat it
        // as rooted; on Windows, "C:/x" is caught by IsPathRooted alone.
        if (Path.IsPathRooted(trimmed) || trimmed.StartsWith('/'))
        {
            return ValidationOutcome.Invalid("Only repository-relative paths are accepted.");
        }
        // Only a component that is exactly ".." is rejected, so names such as "a..b" or "..x"
        // pass; the check runs after backslashes became '/', so "dir\..\x" is caught as well.
        if (trimmed.Split('/').Any(component => component == ".."))
        {
            return ValidationOutcome.Invalid("A path cannot contain '..'.");
        }

        return ValidationOutcome.Valid;
    }
}
