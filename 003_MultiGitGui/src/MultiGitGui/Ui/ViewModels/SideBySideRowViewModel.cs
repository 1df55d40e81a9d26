/*
 * Joins one or two diff rows into one side-by-side row and passes their selection changes on as
 * this row's IsSelected notifications. Sides are only subscribed to in the init accessors.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.Ui.ViewModels;

public sealed class SideBySideRowViewModel : ObservableObject
{
    private DiffRowViewModel? _left;
    private DiffRowViewModel? _right;

    public DiffRowViewModel? Left
    {
        get => _left;
        init
        {
            _left = value;
            if (value != null)
                value.PropertyChanged += OnSideChanged;
        }
    }

    public DiffRowViewModel? Right
    {
        get => _right;
        init
        {
            _right = value;
            // If both sides are the same instance, it is subscribed only once, so one change
            // raises one notification. This relies on Left being assigned before Right.
            if (value != null && value != _left)
                value.PropertyChanged += OnSideChanged;
        }
    }

    public bool IsFullWidth { get; init; }

    /// <summary>
    /// Reflects per-side selection. Setting writes through to both SBS sides
    /// so that the entire visible row is highlighted.
    /// </summary>
    public bool IsSelected
    {
        // Left wins when present, and no sides gives false.
        get => (_left ?? _right)?.IsSelected ?? false;
        set
        {
            if (_left != null) _left.IsSelected = value;
            if (_right != null) _right.IsSelected = value;
        }
    }

    private void OnSideChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name means every property may have changed, so it is passed on too.
        if (e.PropertyName == nameof(DiffRowViewModel.IsSelected) || e.PropertyName == null)
            OnPropertyChanged(nameof(IsSelected));
    }
}
