/*
 * Serializes a fact store to a binary stream and rebuilds it, and computes a checksum over it.
 * WriteTo emits, in fixed order, a four-byte tag, a format version, the protocol pool, the string
 * pool, the records in chain order, the fast-facts flag and the optional indexes; ReadFrom must
 * consume exactly that order. Records and index keys hold string values as positions in the pool,
 * so the pool precedes them in both directions. Save and Load only wrap these with large
 * sequential file streams.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Milezo.Core.Accounting;

/// <summary>
/// Файловый образ фактов (FBS1): протоколы, пул строк, записи и индексы записываются
/// одним проходом и поднимаются без пересчёта.
/// </summary>
internal static class FactsImage
{
    /// <summary>
    /// Размер буфера потоков образа — базы в сотни мегабайт пишутся и читаются
    /// большими блоками, а не поатомно (8192 дают тысячи системных вызовов).
    /// </summary>
    private const int BufferSize = 1 << 20;
    /// <summary>
    /// Four ASCII bytes that ReadFrom compares before reading anything else.
    /// </summary>
    private static readonly byte[] Magic = "FBS1"u8.ToArray();

    public static void Save(FactsStore facts, string path)
    {
        // FileMode.Create truncates any existing file at the path.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
            BufferSize, FileOptions.SequentialScan);
        var writer = new BinaryWriter(stream, Encoding.Unicode);
        WriteTo(writer, facts);
        // Flush pushes the writer's data into the stream before the using statement disposes the
        // stream and writes out its buffer.
        writer.Flush();
    }

    internal static void WriteTo(BinaryWriter writer, FactsStore facts)
    {
        writer.Write(Magic);
        // Written as a 32-bit zero; ReadFrom reads it and ignores the value.
        writer.Write(0);     // версия формата FBS1

        // Пул протоколов.
        writer.Write(facts._protos.Count);
        foreach (var proto in facts._protos)
        {
            // Each protocol is its item count followed by its strings.
            writer.Write(proto.Length);
            foreach (var item in proto)
                WriteString(writer, item);
        }

        // Пул строк — записи хранят ссылки в него вместо строк.
        var internRef = new Dictionary<string, int>(facts._intern.Count, StringComparer.Ordinal);
        writer.Write(facts._intern.Count);
        foreach (var s in facts._intern.Keys)
        {
            // A string's position is its enumeration order in the pool, which matches the order
            // ReadFrom fills its array, so position i in the file is element i on load.
            internRef.Add(s, internRef.Count);
            WriteString(writer, s);
        }

        // Записи в порядке цепочки.
        int Ref(string? s) => s == null || s.Length == 0 ? -1 : internRef[s];
        writer.Write(facts._chain.Count);
        foreach (var f in facts._chain)
        {
            writer.Write(f.N);
            writer.Write(f.Year);
            writer.Write(f.Month);
            writer.Write(f.Day);
            writer.Write(f.Active);
            writer.Write(f.Lbl);
            var fields = f.Fields;
            writer.Write(fields.Length);
            foreach (var field in fields)
            {
                // An empty-string field never reaches this branch: FactField stores S as null and
                // D as 0, so it is written as tag 0 with the bits of 0.0.
                if (field.IsStr)
                {
                    writer.Write((byte)1);
                    writer.Write(Ref(field.S));
                }
                else
                {
                    writer.Write((byte)0);
                    // Raw bits keep -0.0 and NaN payloads exactly as stored.
                    writer.Write(BitConverter.DoubleToInt64Bits(field.D));
                }
            }
        }

        // Индексы (если построены): ключ = поле + тег типа + биты числа ИЛИ ссылка в пул.
        writer.Write(facts._fastFactsEnabled);
        // A presence flag; when the single-key index exists, the multi-key index must exist too,
        // or the null-forgiving access throws.
        writer.Write(facts._indexSingle != null);
        if (facts._indexSingle != null)
        {
            writer.Write(facts._indexSingle.Count);
            foreach (var kv in facts._indexSingle)
                WriteIndexKey(writer, kv.Key, Ref, kv.Value);
            writer.Write(facts._indexMulti!.Count);
            foreach (var kv in facts._indexMulti)
            {
                var list = kv.Value;
                // The value slot holds the list length, followed by that many positions; only the
                // first Count entries of A are written.
                WriteIndexKey(writer, kv.Key, Ref, list.Count);
                for (var i = 0; i < list.Count; i++)
                    writer.Write(list.A[i]);
            }
        }
    }

    public static FactsStore Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan);
        return ReadFrom(new BinaryReader(stream, Encoding.Unicode));
    }

    internal static FactsStore ReadFrom(BinaryReader reader)
    {
        string[] intern = Array.Empty<string>();
        // The local function captures the variable, so records and keys read after the pool see
        // the filled array, not the empty one.
        string StringOf(int reference) => reference < 0 ? "" : intern[reference];

        var facts = new FactsStore();

        // ReadBytes returns fewer bytes at end of stream, so a truncated file also fails this
        // check.
        if (!((ReadOnlySpan<byte>)reader.ReadBytes(Magic.Length)).SequenceEqual(Magic))
            throw new InvalidDataException("Секция фактов образа повреждена (FBS1)");
        reader.ReadInt32();     // версия формата FBS1

        var protoCount = reader.ReadInt32();
        for (var i = 0; i < protoCount; i++)
        {
            var length = reader.ReadInt32();
            var items = new string[length];
            for (var k = 0; k < length; k++)
                items[k] = ReadString(reader);
            facts._protos.Add(items);
        }

        var internCount = reader.ReadInt32();
        intern = new string[internCount];
        for (var i = 0; i < internCount; i++)
            intern[i] = facts.Intern(ReadString(reader));

        var factCount = reader.ReadInt32();
        facts._chain.Capacity = factCount;
        for (var i = 0; i < factCount; i++)
        {
            var record = new FactRecord
            {
                N = reader.ReadInt64(),
                Year = reader.ReadInt32(),
                Month = reader.ReadInt32(),
                Day = reader.ReadInt32(),
                Active = reader.ReadBoolean(),
                Lbl = reader.ReadByte(),
            };
            var fields = new FactField[reader.ReadInt32()];
            for (var k = 0; k < fields.Length; k++)
            {
                var tag = reader.ReadByte();
                // Any tag other than 1 is read as a number. A stored reference of -1 becomes "",
                // which FactField turns back into a numeric 0 field.
                fields[k] = tag == 1
                    ? new FactField(true, StringOf(reader.ReadInt32()), 0)
                    : new FactField(false, null, BitConverter.Int64BitsToDouble(reader.ReadInt64()));
            }
            record.Fields = fields;
            facts._chain.Add(record);
        }

        facts._fastFactsEnabled = reader.ReadBoolean();
        if (reader.ReadBoolean())
        {
            var singleCount = reader.ReadInt32();
            facts._indexSingle = new Dictionary<FactsStore.FactKey, int>(singleCount);
            for (var i = 0; i < singleCount; i++)
                facts._indexSingle.Add(ReadIndexKey(reader, StringOf), reader.ReadInt32());
            var multiCount = reader.ReadInt32();
            facts._indexMulti = new Dictionary<FactsStore.FactKey, FactsStore.PosList>(multiCount);
            for (var i = 0; i < multiCount; i++)
            {
                var key = ReadIndexKey(reader, StringOf);
                var count = reader.ReadInt32();
                var items = new int[count];
                for (var k = 0; k < count; k++)
                    items[k] = reader.ReadInt32();
                // The array is sized exactly to the count, so it has no spare capacity.
                facts._indexMulti.Add(key, new FactsStore.PosList { A = items, Count = count });
            }
        }
        return facts;
    }

    /// <summary>
    /// Layout: field number, string flag, then either a pool reference or the raw 64-bit value,
    /// then an int value whose meaning the caller chooses (a position or a list length).
    /// </summary>
    internal static void WriteIndexKey(
        BinaryWriter writer, FactsStore.FactKey key, Func<string?, int> stringRef, int value)
    {
        writer.Write(key.Field);
        writer.Write(key.IsStr);
        if (key.IsStr)
            writer.Write(stringRef(key.S));
        else
            writer.Write(key.Bits);
        writer.Write(value);
    }

    /// <summary>
    /// Reads the key only; the caller reads the trailing int that WriteIndexKey appended.
    /// </summary>
    private static FactsStore.FactKey ReadIndexKey(BinaryReader reader, Func<int, string> stringOf)
    {
        var field = reader.ReadInt32();
        if (!reader.ReadBoolean())
            return new FactsStore.FactKey(field, false, "", reader.ReadInt64());
        return new FactsStore.FactKey(field, true, stringOf(reader.ReadInt32()), 0);
    }

    private static void WriteString(BinaryWriter writer, string s)
    {
        writer.Write(s.Length);
        // Characters are written as raw UTF-16 code units in the machine's byte order, so
        // ReadString reinterprets them in that same order.
        writer.Write(MemoryMarshal.AsBytes(s.AsSpan()));   // UTF-16 напрямую, без перекодирования
    }

    /// <summary>
    /// Reads the character count, then twice that many bytes, and reinterprets them as characters.
    /// </summary>
    private static string ReadString(BinaryReader reader) =>
        new(MemoryMarshal.Cast<byte, char>((ReadOnlySpan<byte>)reader.ReadBytes(reader.ReadInt32() * 2)));

    /// <summary>
    /// Контрольная сумма журнала (поля каждой записи) и размеров индексов.
    /// </summary>
    public static ulong Checksum(FactsStore facts)
    {
        // Each byte is XORed in, then the hash is multiplied by the constant; Mix feeds a long's
        // eight bytes from low to high.
        var hash = 0xCBF29CE484222325UL;
        void Mix(long value)
        {
            for (var i = 0; i < 8; i++)
            {
                hash = (hash ^ (byte)value) * 0x100000001B3UL;
                value >>= 8;
            }
        }
        foreach (var fact in facts._chain)
        {
            Mix(fact.N);
            // Packs the date into one number, e.g. Year 7, Month 3, Day 15 gives 70315.
            Mix(fact.Year * 10000L + fact.Month * 100 + fact.Day);
            Mix(fact.Active ? 1 : 0);
            Mix(fact.Lbl);
            Mix(fact.Fields.Length);
            foreach (var field in fact.Fields)
            {
                Mix(field.IsStr ? 1 : 0);
                if (field.IsStr)
                {
                    // String fields are hashed by their CP866 bytes rather than their UTF-16 form,
                    // with no length prefix; the field count above still separates records.
                    foreach (var b in MilezoEncoding.Cp866.GetBytes(field.S!))
                        hash = (hash ^ b) * 0x100000001B3UL;
                }
                else Mix(BitConverter.DoubleToInt64Bits(field.D));
            }
        }
        // -1 marks an index that was never built, so it hashes differently from an empty one with
        // a count of 0.
        Mix(facts._indexSingle?.Count ?? -1);
        Mix(facts._indexMulti?.Count ?? -1);
        return hash;
    }
}
