/*
 * Stores interval handles by key. String keys are encoded to Cp866 bytes and passed to
 * LegacyLongIndex, so an empty key is never stored and Find returns 0 for it.
 */
using Milezo.Core.Box;

namespace Milezo.Core.Indexes;

public sealed class FindexIndex
{
    private readonly LegacyLongIndex _inner = new();

    public void Add(ReadOnlySpan<byte> key, long intervalHandle) => _inner.Add(key, intervalHandle);

    public long Find(ReadOnlySpan<byte> key) => _inner.Find(key);

    public void Add(string key, long intervalHandle) =>
        Add(MilezoEncoding.Cp866.GetBytes(key), intervalHandle);

    public long Find(string key) => Find(MilezoEncoding.Cp866.GetBytes(key));

    public void Clear() => _inner.Clear();
}
