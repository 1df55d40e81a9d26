#nullable disable

namespace MultiGitGui.Core.Gerrit
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, AllowTrailingCommas = true, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip, PropertyNameCaseInsensitive = false)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritChangeInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritChangeInfo>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritAccountInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritReviewInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritReviewResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritAddReviewerInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritCherryPickInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritSubmitInput))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::MultiGitGui.Core.Gerrit.GerritBranchInfo))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritBranchInfo>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    public sealed partial class GerritJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
