using System.Buffers.Binary;

namespace Milezo.Core.Records;

/// <summary>
/// Запись счёта в ACNT.A3P — 1565 байт.
/// Layout только через явные offset-константы; никакого <c>[StructLayout]</c>-маршалинга.
/// </summary>
public sealed class AcntRecord
{
    /// <summary>Полный размер записи счёта в байтах — <c>1565</c>.</summary>
    public const int Size = 1565;

    /// <summary>
    /// Name1 takes 11 bytes at 4..14: one length byte and up to 10 characters, so Saldo0 starts at
    /// 15.
    /// </summary>
    private const int Name1FieldSize = 11;
    /// <summary>
    /// ZeroP holds nine 2-byte values at 44..61, bounded by AcntRestRecord.ParamLimit.
    /// </summary>
    private const int ZeroPOffset = 44;
    /// <summary>
    /// The Rest block fills the record from 97 to the end: 97 + 1468 = 1565 = Size.
    /// </summary>
    private const int RestOffset = 97;

    private readonly byte[] _data;

    /// <summary>Создаёт запись из <b>ровно <see cref="Size"/></b> байт.</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public AcntRecord(ReadOnlySpan<byte> data)
    {
        // Only the exact size is accepted, so every fixed offset below stays inside the buffer.
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        // The span is copied, so later changes to the caller's buffer do not reach this record.
        _data = data.ToArray();
    }

    /// <summary>Читает одну запись <see cref="Size"/> байт из потока.</summary>
    public static AcntRecord Read(Stream stream)
    {
        var buf = new byte[Size];
        // ReadExactly throws at end of stream rather than returning a short record.
        stream.ReadExactly(buf);
        return new AcntRecord(buf);
    }

    /// <summary>Сырое представление записи.</summary>
    public ReadOnlySpan<byte> Raw => _data;

    /// <summary>Копия записи в новом массиве.</summary>
    public byte[] GetBytes() => (byte[])_data.Clone();

    /// <summary>Восстанавливает всю запись из массива ровно <see cref="Size"/> байт.</summary>
    public void RestoreBytes(byte[] bytes)
    {
        if (bytes.Length != Size) throw new ArgumentException($"Ожидается ровно {Size} байт.", nameof(bytes));
        // The bytes are copied into the existing array, so spans already handed out by Raw see the
        // new contents.
        bytes.CopyTo(_data, 0);
    }

    /// <summary>Пишет запись в буфер без вычисленных полей.</summary>
    public void Write(Span<byte> destination)
    {
        // A longer destination is allowed. Only the first Size bytes are written and the rest are
        // left untouched.
        if (destination.Length < Size) throw new ArgumentException($"Нужно не менее {Size} байт.", nameof(destination));
        _data.CopyTo(destination);
    }

    /// <summary>Пишет запись в <paramref name="stream"/> без вычисленных полей.</summary>
    public void Write(Stream stream) => stream.Write(_data);

    /// <summary>Родитель (<c>integer</c> at <c>[0..3]</c>).</summary>
    public int Parent
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(0));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(0), value);
    }

    /// <summary>Короткое имя — 11-байтная Паскаль-строка (длина + знаки) at <c>[4..14]</c>.</summary>
    public string Name1
    {
        get => PascalString.Read(_data.AsSpan(4, Name1FieldSize));
        set => PascalString.Write(_data.AsSpan(4, Name1FieldSize), value);
    }

    /// <summary>Пишет исходное байтовое поле Name1 без CP866-кодирования.</summary>
    public void SetName1Field(ReadOnlySpan<byte> field)
    {
        if (field.Length != Name1FieldSize) throw new ArgumentException($"Поле Name1 — ровно {Name1FieldSize} байт.", nameof(field));
        // The raw bytes are copied as they are, including the length byte, with no CP866 encoding
        // step.
        field.CopyTo(_data.AsSpan(4, Name1FieldSize));
    }

    /// <summary>Saldo0 <c>Double</c> (IEEE-754) at <c>[15..22]</c>.</summary>
    public double Saldo0
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(15));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(15), value);
    }

    /// <summary>Aflag at <c>[23]</c>.</summary>
    public byte Aflag { get => _data[23]; set => _data[23] = value; }

    /// <summary>NumLink <c>integer</c> at <c>[24..27]</c>.</summary>
    public int NumLink
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(24));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(24), value);
    }

    /// <summary>Link at <c>[28..31]</c>.</summary>
    public int Link
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(28));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(28), value);
    }

    /// <summary>RestPtr at <c>[32..35]</c>.</summary>
    public int RestPtr
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(32));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(32), value);
    }

    /// <summary>NcallsZ at <c>[36..39]</c>.</summary>
    public int NcallsZ
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(36));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(36), value);
    }

    /// <summary>ZeroD at <c>[40..41]</c>.</summary>
    public ushort ZeroD
    {
        get => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(40));
        set => BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(40), value);
    }

    /// <summary>ZeroC at <c>[42..43]</c>.</summary>
    public ushort ZeroC
    {
        get => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(42));
        set => BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(42), value);
    }

    /// <summary>ZeroP[1..9] at <c>[44..61]</c>; <paramref name="index"/> — 1-based.</summary>
    public ushort GetZeroP(int index)
    {
        ValidateParam(index);
        // Index 1 maps to offset 44 and index 9 to 44 + 16 = 60, the last 2-byte slot ending at
        // 61.
        return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(ZeroPOffset + ((index - 1) * 2)));
    }

    /// <summary>Записывает ZeroP[1..9]; <paramref name="index"/> — 1-based.</summary>
    public void SetZeroP(int index, ushort value)
    {
        ValidateParam(index);
        BinaryPrimitives.WriteUInt16LittleEndian(_data.AsSpan(ZeroPOffset + ((index - 1) * 2)), value);
    }

    /// <summary>M_C at <c>[62]</c>.</summary>
    public byte MC { get => _data[62]; set => _data[62] = value; }

    /// <summary>M_OD at <c>[63..70]</c>.</summary>
    public double M_OD
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(63));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(63), value);
    }

    /// <summary>M_OK at <c>[71..78]</c>.</summary>
    public double M_OK
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(71));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(71), value);
    }

    /// <summary>Name2[0] (Length) at <c>[79]</c>.</summary>
    public byte Name2Len { get => _data[79]; set => _data[79] = value; }

    /// <summary>FilterF at <c>[80]</c>.</summary>
    public bool FilterF { get => _data[80] != 0; set => _data[80] = (byte)(value ? 1 : 0); }

    /// <summary>L_OD at <c>[81..88]</c>.</summary>
    public double L_OD
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(81));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(81), value);
    }

    /// <summary>L_OK at <c>[89..96]</c>.</summary>
    public double L_OK
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(89));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(89), value);
    }

    /// <summary>
    /// Копия Rest-блока записи at <c>[97..1564]</c>.
    /// </summary>
    public AcntRestRecord GetRest() =>
        new(_data.AsSpan(RestOffset, AcntRestRecord.Size));

    /// <summary>
    /// Копирует байты <paramref name="value"/> в Rest-блок записи.
    /// </summary>
    public void SetRest(AcntRestRecord value) =>
        value.Write(_data.AsSpan(RestOffset, AcntRestRecord.Size));

    /// <summary>
    /// The upper bound comes from AcntRestRecord, so ZeroP and the Rest-block parameters allow the
    /// same count.
    /// </summary>
    private static void ValidateParam(int index)
    {
        if (index < 1 || index > AcntRestRecord.ParamLimit)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Экстрапараметр должен быть 1..{AcntRestRecord.ParamLimit}.");
    }
}
