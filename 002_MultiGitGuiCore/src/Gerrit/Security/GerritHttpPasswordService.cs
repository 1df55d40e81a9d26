/*
 * Declares a disposable service whose HttpClient argument may be omitted, defaulting to null.
 */
namespace MultiGitGui.Core.Gerrit.Security;

using MultiGitGui.Core.Settings;
using System.Net.Http.Headers;

public sealed class GerritHttpPasswordService(HttpClient? httpClient = null) : IDisposable {
}
