/*
 * Forwards names straight to NQuickIndex with no empty-key filter, so AddName with an empty key
 * sets the root's value and FindName with an empty key returns it.
 */
using Milezo.Core.Box;

namespace Milezo.Core.Indexes;

public sealed class IndexTrie
{
    private readonly NQuickIndex _inner = new();

    public void AddName(ReadOnlySpan<byte> key, long value) => _inner.Add(key, value);

    public long FindName(ReadOnlySpan<byte> key) => _inner.Find(key);

    public void AddName(string key, long value) => _inner.Add(key, value);

    public long FindName(string key) => _inner.Find(key);

    public void Clear() => _inner.Clear();
}
