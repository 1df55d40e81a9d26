/*
 * Declares an IGerritCredentialProtector taking a machine-scope flag and an optional entropy
 * string.
 */
namespace MultiGitGui.Core.Gerrit.Security;

using System.Security.Cryptography;

public sealed class GerritCredentialDpapiProtector(bool localMachine, string optionalEntropy = "GerritPasswordEnvelope.v1") : IGerritCredentialProtector {
}
