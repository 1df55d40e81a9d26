using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiGitGui.Core.Storage;

/// <summary>
/// Source-generated serializer context. Every type we persist or send must be
/// registered here.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true,
    AllowTrailingCommas = true,
    ReadCommentHandling = JsonCommentHandling.Skip)]
[JsonSerializable(typeof(Models.Workspace))]
[JsonSerializable(typeof(Settings.AppSettings))]
[JsonSerializable(typeof(StorageOverrides))]
[JsonSerializable(typeof(StorageRootPointer))]
[JsonSerializable(typeof(Bootstrap.PortableConfiguration))]
[JsonSerializable(typeof(Update.UpdateManifest))]
[JsonSerializable(typeof(Update.WindowsUpdateManifest))]
[JsonSerializable(typeof(Update.InstalledApplicationInfo))]
// Feedback request.
[JsonSerializable(typeof(Feedback.FeedbackRequest))]
// Payload for the stored Gerrit credential.
[JsonSerializable(typeof(Gerrit.Security.GerritCredentialEnvelope))]
// Saved query presets, recent reviewer sets and recent reviewers.
[JsonSerializable(typeof(Settings.GerritSavedQuery))]
[JsonSerializable(typeof(Settings.GerritRecentReviewerSet))]
[JsonSerializable(typeof(Settings.GerritRecentReviewer))]
// Persisted rebase progress.
[JsonSerializable(typeof(Git.RebaseSessionState))]
// Diff window placement options.
[JsonSerializable(typeof(Settings.DiffToolWindowOptions))]
[JsonSerializable(typeof(Settings.DiffToolWindowPlacement))]
[JsonSerializable(typeof(Dictionary<string, Settings.DiffToolWindowPlacement>))]
public sealed partial class AppJsonContext : JsonSerializerContext;
