/*
 * Checks that RangeObservableCollection raises one CollectionChanged event per range call, with a
 * start index and items that let a listener rebuild the list, along with the Count and Item[]
 * property notifications.
 */
using System.Collections.Specialized;
using MultiGitGui.Ui.Collections;

namespace MultiGitGui.Tests;

public class RangeObservableCollectionTests
{
    [Fact]
    public void AddRange_and_RemoveRange_raise_one_change_each_that_a_bound_list_can_replay()
    {
        var rows = new RangeObservableCollection<string> { "a", "d" };
        var mirror = rows.ToList();
        var events = new List<NotifyCollectionChangedEventArgs>();
        var changedProperties = new List<string?>();
        rows.CollectionChanged += (_, e) =>
        {
            events.Add(e);
            // Replays the change the way a bound items control does.
            if (e.Action == NotifyCollectionChangedAction.Add)
                mirror.InsertRange(e.NewStartingIndex, e.NewItems!.Cast<string>());
            else if (e.Action == NotifyCollectionChangedAction.Remove)
                mirror.RemoveRange(e.OldStartingIndex, e.OldItems!.Count);
        };
        ((System.ComponentModel.INotifyPropertyChanged)rows).PropertyChanged += (_, e) => changedProperties.Add(e.PropertyName);

        // Trace: [a, d], then insert at 1 gives [a, b, c, d], append gives [a, b, c, d, e, f], and
        // removing two from 0 gives [c, d, e, f].
        rows.InsertRange(1, ["b", "c"]);
        rows.AddRange(["e", "f"]);
        rows.RemoveRange(0, 2);

        Assert.Equal(3, events.Count);
        Assert.Equal(["c", "d", "e", "f"], rows);
        // The mirror is built only from events, so equality proves each event's index and item
        // list were right.
        Assert.Equal(rows, mirror);
        Assert.Equal(["b", "c"], events[0].NewItems!.Cast<string>());
        Assert.Equal(["a", "b"], events[2].OldItems!.Cast<string>());
        Assert.Contains("Count", changedProperties);
        // "Item[]" is the indexer name that bindings listen for.
        Assert.Contains("Item[]", changedProperties);
    }
}
