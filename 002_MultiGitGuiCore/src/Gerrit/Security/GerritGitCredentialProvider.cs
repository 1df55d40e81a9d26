/*
 * Declares a disposable IGitCredentialProvider built from a credential store, a password service
 * and an optional helper runner.
 */
namespace MultiGitGui.Core.Gerrit.Security;


public sealed class GerritGitCredentialProvider(GerritCredentialStore credentialStore, GerritHttpPasswordService httpPasswordService, IGerritCredentialHelperRunner? credentialHelperRunner = null) : IGitCredentialProvider, IDisposable {
}
