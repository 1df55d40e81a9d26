using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace MultiGitGui.Ui.Collections;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that adds, inserts and removes many items with a single
/// collection notification, so a bound list lays out once instead of once per item.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items) => InsertRange(Count, items);

    public void InsertRange(int index, IEnumerable<T> items)
    {
        CheckReentrancy();
        if (index < 0 || index > Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        var added = items.ToList();
        if (added.Count == 0)
            return;

        // Collection<T> keeps its items in a List<T>, so the range goes in with one copy.
        ((List<T>)Items).InsertRange(index, added);

        RaiseCountAndIndexer();
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, index));
    }

    public void RemoveRange(int index, int count)
    {
        CheckReentrancy();
        if (index < 0 || count < 0 || index + count > Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        if (count == 0)
            return;

        var list = (List<T>)Items;
        var removed = list.GetRange(index, count);
        list.RemoveRange(index, count);

        RaiseCountAndIndexer();
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, index));
    }

    private void RaiseCountAndIndexer()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    }
}
