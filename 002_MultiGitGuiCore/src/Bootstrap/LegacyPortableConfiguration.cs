/*
 * Defines an internal record of optional workspace, column-width and session settings, where every
 * parameter has a default so any subset can be supplied.
 */
namespace MultiGitGui.Core.Bootstrap;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// The string-keyed dictionaries map to whole lists, so one key carries many repository paths or
/// column-width records; omitted members become null or false.
/// </summary>
internal sealed record LegacyPortableConfiguration(
  Dictionary<string, List<string>>? RepositoryPathsByWorkspace = null,
  Dictionary<string, string>? ActiveWorkspacePaths = null,
  List<string>? OpenWorkspacePaths = null,
  Dictionary<string, List<ColumnWidthPreservationRecord>>? PreservedColumnWidthsByWorkspace = null,
  bool RepositoryColumnWidthPreservationEnabled = false,
  SessionFileVersionRule? SessionFileVersion = null,
  bool? ResetWindowStateOnStartup = null);
