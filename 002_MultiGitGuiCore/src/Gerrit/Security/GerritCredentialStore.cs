/*
 * Declares a credential store built on an IGerritCredentialProtector supplied through its primary
 * constructor.
 */
namespace MultiGitGui.Core.Gerrit.Security;

using MultiGitGui.Core.Diagnostics;
using MultiGitGui.Core.Storage;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public sealed class GerritCredentialStore(IGerritCredentialProtector protector) {
}
