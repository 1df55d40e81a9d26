/*
 * Declares an IGerritCredentialHelperRunner implementation with a parameterless declaration and
 * empty body.
 */
namespace MultiGitGui.Core.Gerrit.Security;

using MultiGitGui.Core.Diagnostics;

public sealed class ProcessGerritCredentialHelperRunner : IGerritCredentialHelperRunner {
}
