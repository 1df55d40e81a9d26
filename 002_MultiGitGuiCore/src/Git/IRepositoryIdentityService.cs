/*
 * Looks up a nullable RepositoryIdentity by path, with per-path and full invalidation.
 */
namespace MultiGitGui.Core.Git;

public interface IRepositoryIdentityService
{
    Task<RepositoryIdentity?> GetAsync(string path, CancellationToken cancellationToken);
    void Invalidate(string path);
    void InvalidateAll();
}
