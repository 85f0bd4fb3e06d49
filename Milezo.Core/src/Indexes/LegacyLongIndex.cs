/*
 * Find returns 0 for an empty key, the same value NQuickIndex returns for a missing key, so
 * callers cannot tell the two cases apart.
 */
namespace Milezo.Core.Indexes;

// Обёртка над NQuickIndex, пропускающая пустые ключи.
internal sealed class LegacyLongIndex
{
    private readonly NQuickIndex _inner = new();

    public void Add(ReadOnlySpan<byte> key, long value)
    {
        if (key.IsEmpty)
            return;

        _inner.Add(key, value);
    }

    public long Find(ReadOnlySpan<byte> key) => key.IsEmpty ? 0 : _inner.Find(key);

    public void Clear() => _inner.Clear();
}
