using CommunityToolkit.Mvvm.ComponentModel;
using MultiGitGui.Core.Gerrit.Batch;

namespace MultiGitGui.App.Services.Gerrit;

public sealed partial class LastGerritOperationRecordStore : ObservableObject
{
    /// <summary>
    /// The generated Current property raises change notifications. Each Store call therefore
    /// updates any view bound to the latest Gerrit batch summary.
    /// </summary>
    [ObservableProperty]
    private GerritBatchSummary? _current;

    public void Store(GerritBatchSummary summary)
    {
        Current = summary;
    }
}
