/*
 * Contract for an update source: get the latest manifest, fetch changelog text by URL, and
 * download an installer.
 */
namespace MultiGitGui.Core.Update;

public interface IUpdateClient
{
    /// <summary>
    /// The nullable result lets an implementation return no manifest at all.
    /// </summary>
    Task<UpdateManifest?> GetLatestAsync(CancellationToken cancellationToken = default);

    Task<string> GetChangelogAsync(string changelogUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Progress is optional; pass null to download without progress reports.
    /// </summary>
    Task<string> DownloadInstallerAsync(UpdateInstallerManifest installer, IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
