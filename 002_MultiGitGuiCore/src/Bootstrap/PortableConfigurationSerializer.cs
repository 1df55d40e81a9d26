/*
 * Declares the current configuration record, an empty internal static serializer class, and three
 * partial JSON converter classes whose target types match the record's dictionary and list
 * members.
 */
namespace MultiGitGui.Core.Bootstrap;

/// <summary>
/// ConfigurationVersion defaults to 2; unlike the legacy record, column widths are one flat list
/// instead of a string-keyed dictionary of lists, and there is no repository-paths dictionary.
/// </summary>
public sealed record PortableConfiguration(
  int ConfigurationVersion = 2,
  Dictionary<string, string>? ActiveWorkspacePaths = null,
  List<string>? OpenWorkspacePaths = null,
  List<ColumnWidthPreservationRecord>? ColumnWidthPreservations = null,
  bool RepositoryColumnWidthPreservationEnabled = false,
  SessionFileVersionRule? SessionFileVersion = null,
  bool? ResetWindowStateOnStartup = null);

internal static partial class PortableConfigurationSerializer {
}

public sealed partial class ActiveWorkspacePathDictionaryConverter : System.Text.Json.Serialization.JsonConverter<Dictionary<string, string>>;

public sealed partial class OpenWorkspacePathListConverter : System.Text.Json.Serialization.JsonConverter<List<string>>;

public sealed partial class ColumnWidthPreservationListConverter : System.Text.Json.Serialization.JsonConverter<List<ColumnWidthPreservationRecord>>;
