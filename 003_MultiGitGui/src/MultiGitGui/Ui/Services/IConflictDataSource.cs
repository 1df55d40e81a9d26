namespace MultiGitGui.Ui.Services;

/// <summary>The three sides of a conflicted file and where the merge editor saves its result.</summary>
public interface IConflictDataSource
{
    string ResultFilePath { get; }

    Task<ConflictSides?> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(string text, CancellationToken cancellationToken);
}

/// <summary>The base, ours and theirs text of one conflicted file.</summary>
public sealed record ConflictSides(string BaseText, string OursText, string TheirsText);
