/*
 * Records for the choices made in a repository-initialization dialog and the project options it
 * lists.
 */
namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed record InitRepositoryResult(string Directory, string InitialBranch, bool Bare, string? ProjectId, bool CreateInitialCommit, bool WriteGitIgnore);

public sealed record ProjectOption(string? Id, string Name);
