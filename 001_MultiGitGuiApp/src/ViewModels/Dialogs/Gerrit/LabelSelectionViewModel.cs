using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// One label row of the batch-review dialog: the label name, the votes the targeted changes permit
/// and the vote picked for it. No pick means the label is left out of the review.
/// </summary>
public sealed partial class LabelSelectionViewModel : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty]
    private int? _selectedValue;

    public LabelSelectionViewModel(string label, IReadOnlyList<int> values, Action changed)
    {
        Label = label;
        Values = values;
        _changed = changed;
    }

    public string Label { get; }

    /// <summary>The permitted votes in ascending order, for example -2 to +2.</summary>
    public IReadOnlyList<int> Values { get; }

    /// <summary>
    /// The owning dialog rebuilds its preview on every pick.
    /// </summary>
    partial void OnSelectedValueChanged(int? value) => _changed();
}
