using System.Collections.ObjectModel;

namespace MultiGitGui.App;

/// <summary>A read-only view over a list the caller no longer changes; results hand it out as IReadOnlyList.</summary>
public sealed class ReadOnlyListView<T>(IList<T> list) : ReadOnlyCollection<T>(list);
