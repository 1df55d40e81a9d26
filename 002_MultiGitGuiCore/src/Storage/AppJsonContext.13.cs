#nullable disable
#pragma warning disable CS0618

using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.Feedback;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.Update;

using RebaseSessionState = MultiGitGui.Core.Git.RebaseSessionState;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace MultiGitGui.Core.Storage
{
    /// <summary>
    /// AOT-safe System.Text.Json source-generation context for MultiGitGui persisted files.
    /// Runtime serialization paths in portable storage, updates, feedback, and Gerrit
    /// persistence must use this context instead of reflection-default serializers.
    /// </summary>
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
    public sealed partial class AppJsonContext : JsonSerializerContext
    {
    }
}
