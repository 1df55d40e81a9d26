/*
 * Scopes recording through disposable operation and per-repository runs, records command results,
 * and freezes a snapshot.
 */
using MultiGitGui.Core.Git;

namespace MultiGitGui.Core.Services;

public interface IOperationTranscriptRecorder
{
    IDisposable BeginOperation();
    IDisposable BeginRepositoryRun(BatchTarget target);
    void Record(GitCommandResult result, bool isBackgroundRead = false);

    TranscriptSnapshot Freeze();
}
