using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace MultiGitGui.App.Services;

/// <summary>
/// Keeps a filtered, ordered view of <see cref="ToastItemViewModel"/> items based on an
/// origin predicate. It subscribes to the source <see cref="ObservableCollection{T}"/>
/// <c>CollectionChanged</c> and recomputes the filtered view whenever the source mutates.
/// <para>
/// Callers may also invoke <see cref="Refresh"/> when the predicate state changes
/// without the source collection itself mutating.
/// </para>
/// </summary>
public sealed class ToastOriginFilter : ObservableCollection<ToastItemViewModel>, IDisposable
{
    private readonly ObservableCollection<ToastItemViewModel> _source;
    private readonly Func<ToastItemViewModel, bool> _predicate;

    /// <summary>
    /// Initializes the filtered view and subscribes to source changes.
    /// </summary>
    public ToastOriginFilter(
        ObservableCollection<ToastItemViewModel> source,
        Func<ToastItemViewModel, bool> predicate)
    {
        _source = source;
        _predicate = predicate;
        _source.CollectionChanged += OnSourceChanged;
    }

    /// <summary>
    /// Any source change, of any kind, triggers a full recompute against the whole source.
    /// </summary>
    private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>
    /// Re-runs the predicate and updates the filtered view in place.
    /// </summary>
    public void Refresh() => Rebuild();

    private void Rebuild()
    {
        var next = _source.Where(_predicate).ToList();
        // Skips all mutation when the filtered order is unchanged, so bound views see no spurious
        // change events.
        if (next.SequenceEqual(this))
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (var i = Count - 1; i >= 0; i--)
        {
            if (!next.Contains(this[i]))
            {
                RemoveAt(i);
            }
        }

        var insertAt = 0;
        foreach (var item in next)
        {
            if (Contains(item))
            {
                // Items already present but out of order are not moved; only an item that sits at
                // the cursor advances it, so the result can differ from next in order.
                if (insertAt < Count && ReferenceEquals(this[insertAt], item))
                {
                    insertAt++;
                }
            }
            else
            {
                // Clamped because removals can leave insertAt past the end of the list.
                Insert(Math.Min(insertAt, Count), item);
                insertAt++;
            }
        }
    }

    /// <summary>
    /// Unsubscribes so the source no longer keeps this view alive or drives rebuilds.
    /// </summary>
    public void Dispose() => _source.CollectionChanged -= OnSourceChanged;
}
