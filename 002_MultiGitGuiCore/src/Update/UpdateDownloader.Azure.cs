namespace MultiGitGui.Core.Update;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public sealed partial class UpdateDownloader {
}
