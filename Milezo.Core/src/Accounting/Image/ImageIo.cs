namespace Milezo.Core.Accounting.Image;

/// <summary>
/// Primitive serialization helpers for the compiled database image.
/// </summary>
internal static class ImageIo {
    /// <summary>
    /// Null and empty strings are both written as -1. The string is written as raw UTF-16 code
    /// units, so byte order follows the machine.
    /// </summary>
    public static void WriteString(BinaryWriter writer, string? s) {
        if (string.IsNullOrEmpty(s)) {
            writer.Write(-1);
            return;
        }

        writer.Write(s.Length);
        writer.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(s.AsSpan()));
    }

    public static string ReadString(BinaryReader reader) {
        var length = reader.ReadInt32();
        if (length < 0) {
            return ""; // "No string" is read back as empty, not null.
        }

        // An invalid length must not cause a huge allocation.
        if (length > 65536 && length * (long)sizeof(char) >
          reader.BaseStream.Length - reader.BaseStream.Position) {
            throw new EndOfStreamException("Образ базы обрезан посреди строки.");
        }

        var bytes = reader.ReadBytes(length * sizeof(char));
        if (bytes.Length != length * sizeof(char)) {
            throw new EndOfStreamException("Образ базы обрезан посреди строки.");
        }

        return new string(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, char>(bytes));
    }

    /// <summary>
    /// Read a count that is guaranteed not to extend beyond the remaining file bytes.
    /// </summary>
    public static int ReadCount(BinaryReader reader, int minItemBytes) {
        var count = reader.ReadInt32();
        // With minItemBytes 4, for example, 10 items need at least 40 bytes left; a negative count
        // is rejected as well.
        if (count < 0 || (long)count * minItemBytes > reader.BaseStream.Length - reader.BaseStream.Position) {
            throw new System.IO.InvalidDataException($"Образ базы повреждён: недопустимая длина {count}.");
        }

        return count;
    }
}

/// <summary>String table: repeated strings are written once.</summary>
internal sealed class ImageStringTable {
    /// <summary>
    /// Indexes follow first-use order; null and empty give -1 and are never stored.
    /// </summary>
    public int Ref(string? s) {
        if (s == null || s.Length == 0) {
            return -1;
        }

        if (_refs.TryGetValue(s, out var existing)) {
            return existing;
        }

        var index = _strings.Count;
        _refs.Add(s, index);
        _strings.Add(s);
        return index;
    }

    public void WriteTo(BinaryWriter writer) {
        writer.Write(_strings.Count);
        foreach (var s in _strings) {
            ImageIo.WriteString(writer, s);
        }
    }

    public static ImageStringTable ReadFrom(BinaryReader reader) {
        var count = ImageIo.ReadCount(reader, minItemBytes: sizeof(int)); // Minimum record - int32 length.
        var strings = new string[count];
        for (var index = 0; index < count; index++) {
            strings[index] = ImageIo.ReadString(reader);
        }

        return new ImageStringTable { _loaded = strings };
    }

    /// <summary>
    /// Only a table from ReadFrom can be indexed; a negative reference gives "".
    /// </summary>
    public string this[int reference] => reference < 0 ? "" : _loaded![reference];
    private readonly Dictionary<string, int> _refs = new(StringComparer.Ordinal);
    private readonly List<string> _strings = new();
    private string[]? _loaded;
}
