namespace System.Collections.Generic;

/// <summary>
/// .NET Framework 4.8 has no IReadOnlySet&lt;T&gt; and its HashSet implements none: this read-only
/// view of a HashSet stands in for it, with the members the code calls.
/// </summary>
public sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
{
    public int Count => set.Count;
    public bool Contains(T item) => set.Contains(item);
    public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => set.GetEnumerator();
    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
}
