namespace Milezo.Core;

/// <summary>
/// Turbo Pascal string representation: <c>string[N]</c> is a fixed field
/// whose first byte carries the logical length.
/// </summary>
public static class PascalString
{
    /// <summary>
    /// An empty field gives "". A length byte above the capacity is clamped to field.Length - 1.
    /// </summary>
    public static string Read(ReadOnlySpan<byte> field)
    {
        if (field.Length == 0) return string.Empty;
        int len = field[0];
        int maxLen = field.Length - 1;
        if (len > maxLen) len = maxLen;
        return MilezoEncoding.Cp866.GetString(field.Slice(1, len));
    }

    /// <summary>
    /// Writes a Pascal string into a fixed field of <c>field.Length - 1</c> chars
    /// plus one length byte. Characters beyond the field capacity are
    /// truncated.
    /// </summary>
    public static void Write(Span<byte> field, string value)
    {
        // Cleared first so bytes past the logical length are always zero.
        field.Clear();
        if (field.Length == 0 || string.IsNullOrEmpty(value)) return;
        int capacity = field.Length - 1;
        // Byte-based truncation: encode then cut.
        int bytes = MilezoEncoding.Cp866.GetByteCount(value);
        if (bytes > capacity)
        {
            // Drop trailing chars until it fits (1 byte/char per CP866).
            while (value.Length > 0 && bytes > capacity)
            {
                // Characters are dropped one at a time and the count is re-measured, so the cut
                // never splits an encoded character.
                value = value[..^1];
                bytes = MilezoEncoding.Cp866.GetByteCount(value);
            }
        }
        field[0] = (byte)bytes;
        // Bytes go after the length byte, into at most capacity positions.
        MilezoEncoding.Cp866.GetBytes(value.AsSpan(), field.Slice(1));
    }
}
