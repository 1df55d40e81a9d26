using MultiGitGui.Core.Models;

namespace MultiGitGui.Ui.ViewModels;

/// <summary>One shown diff in the back/forward history, with what it was loaded for.</summary>
public sealed record DiffHistoryEntry(DiffDocument Document, DiffLoadContext? Context);
