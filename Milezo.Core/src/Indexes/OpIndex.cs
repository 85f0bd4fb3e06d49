/*
 * Maps unikey bytes, or strings encoded as Cp866, to record numbers through LegacyLongIndex. An
 * empty unikey is never stored, and Find returns 0 both for it and for unknown keys.
 */
using Milezo.Core.Box;

namespace Milezo.Core.Indexes;

public sealed class OpIndex
{
    private readonly LegacyLongIndex _inner = new();

    public void Add(ReadOnlySpan<byte> unikey, long recordNumber) => _inner.Add(unikey, recordNumber);

    public long Find(ReadOnlySpan<byte> unikey) => _inner.Find(unikey);

    public void Add(string unikey, long recordNumber) =>
        Add(MilezoEncoding.Cp866.GetBytes(unikey), recordNumber);

    public long Find(string unikey) => Find(MilezoEncoding.Cp866.GetBytes(unikey));

    public void Clear() => _inner.Clear();
}
