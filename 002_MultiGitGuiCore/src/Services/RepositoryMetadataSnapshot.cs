namespace MultiGitGui.Core.Services;

/// <summary>Cached value plus capture time, so a UI can show staleness without re-running the source.</summary>
public sealed record RepositoryMetadataSnapshot<T>(T Value, DateTimeOffset CapturedAtUtc, bool IsStale);
