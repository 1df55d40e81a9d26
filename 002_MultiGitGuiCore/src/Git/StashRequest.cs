using System;
using System.Collections.Generic;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Параметры для операции <c>git stash push</c>.
/// </summary>
public sealed record StashRequest
{
    /// <summary>
    /// Сообщение к stash (если не указано — git сгенерирует своё).
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Включить untracked файлы (<c>-u</c>) в stash.
    /// </summary>
    public bool IncludeUntracked { get; init; } = true;

    /// <summary>
    /// Включить игнорируемые файлы (<c>-a</c>) в stash.
    /// </summary>
    public bool IncludeIgnored { get; init; }

    /// <summary>
    /// Оставить staged изменения в индексе (<c>--keep-index</c>).
    /// </summary>
    public bool KeepIndex { get; init; }

    /// <summary>
    /// Если не пусто — stash только указанные path (<c>git stash push -- &lt;paths&gt;</c>).
    /// </summary>
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
}
