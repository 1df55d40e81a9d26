namespace MultiGitGui.Core.Storage;

using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Update;
using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(
  WriteIndented = true,
  PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
  DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  UseStringEnumConverter = true,
  AllowTrailingCommas = true,
  ReadCommentHandling = JsonCommentHandling.Skip)]
[JsonSerializable(typeof(Workspace))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(StorageOverrides))]
[JsonSerializable(typeof(StorageRootPointer))]
[JsonSerializable(typeof(PortableConfiguration))]
[JsonSerializable(typeof(UpdateManifest))]
[JsonSerializable(typeof(WindowsUpdateManifest))]
[JsonSerializable(typeof(InstalledApplicationInfo))]
[JsonSerializable(typeof(FeedbackRequest))]
[JsonSerializable(typeof(GerritCredentialEnvelope))]
[JsonSerializable(typeof(GerritSavedQuery))]
[JsonSerializable(typeof(GerritRecentReviewerSet))]
[JsonSerializable(typeof(GerritRecentReviewer))]
[JsonSerializable(typeof(RebaseSessionState))]
[JsonSerializable(typeof(DiffToolWindowOptions))]
[JsonSerializable(typeof(DiffToolWindowPlacement))]
[JsonSerializable(typeof(Dictionary<string, DiffToolWindowPlacement>))]
public sealed partial class AppJsonContext : JsonSerializerContext;
