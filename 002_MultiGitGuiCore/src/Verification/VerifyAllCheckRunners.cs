/*
 * Declares an empty static class importing Git, Gerrit, storage and update namespaces.
 */
namespace MultiGitGui.Core.Verification;

using MultiGitGui.Core.Git;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Update;

public static class VerifyAllCheckRunners {
}
