using System.Buffers.Binary;

namespace Milezo.Core.Records;

/// <summary>
/// Запись операционного файла — 380 байт.
/// </summary>
/// <remarks>
/// Layout только через явные offset-константы; никакого <c>[StructLayout]</c>-маршалинга. Порядок чисел в
/// записи — <c>Double</c> (IEEE-754), <c>integer</c> — 4 байта little-endian.
/// </remarks>
public sealed class DocRecord
{
    /// <summary>Полный размер записи файла <c>YYYYMM.F3P</c> в байтах — <c>380</c>.</summary>
    public const int Size = 380;

    /// <summary>Число уровней CasArr — 12 <c>StrTypeR</c>.</summary>
    public const int CasLevels = 12;

    /// <summary>
    /// Comment is one length byte plus up to 56 characters at 11..67. CasArr follows at 68.
    /// </summary>
    private const int CommentFieldSize = 57;
    /// <summary>
    /// CasArr holds 12 levels of 26 bytes: 68 + 12*26 = 380, exactly Size.
    /// </summary>
    private const int CasArrOffset = 68;

    private readonly byte[] _data;

    /// <summary>Создаёт запись из <b>ровно <see cref="Size"/></b> байт.</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public DocRecord(ReadOnlySpan<byte> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        _data = data.ToArray();
    }

    /// <summary>Читает одну запись <see cref="Size"/> байт из потока.</summary>
    public static DocRecord Read(Stream stream)
    {
        var buf = new byte[Size];
        stream.ReadExactly(buf);
        return new DocRecord(buf);
    }

    /// <summary>Сырое представление записи.</summary>
    public ReadOnlySpan<byte> Raw => _data;

    /// <summary>Копия записи в новом массиве.</summary>
    public byte[] GetBytes() => (byte[])_data.Clone();

    /// <summary>Пишет запись в буфер без вычисленных полей.</summary>
    public void Write(Span<byte> destination)
    {
        if (destination.Length < Size) throw new ArgumentException($"Нужно не менее {Size} байт.", nameof(destination));
        _data.CopyTo(destination);
    }

    /// <summary>Пишет запись в <paramref name="stream"/> без вычисленных полей.</summary>
    public void Write(Stream stream) => stream.Write(_data);

    /// <summary>
    /// DFN at <c>[0]</c>.
    /// </summary>
    public byte DFN { get => _data[0]; set => _data[0] = value; }

    /// <summary>Календарный день at <c>[1]</c>.</summary>
    public sbyte Day { get => (sbyte)_data[1]; set => _data[1] = unchecked((byte)value); }

    /// <summary>
    /// Позиция в дне at <c>[2]</c>.
    /// </summary>
    public sbyte PosInDay { get => (sbyte)_data[2]; set => _data[2] = unchecked((byte)value); }

    /// <summary>Основная сумма at <c>[3..10]</c> — <c>Double</c>.</summary>
    public double Sum
    {
        get => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(3));
        set => BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(3), value);
    }

    /// <summary>Комментарий at <c>[11..67]</c> — Паскаль-строка до <c>56</c> знаков.</summary>
    public string Comment
    {
        get => PascalString.Read(_data.AsSpan(11, CommentFieldSize));
        set => PascalString.Write(_data.AsSpan(11, CommentFieldSize), value);
    }

    /// <summary>
    /// Присваивание комментария с обрезкой до 56 знаков: пишутся байт длины и знаки строки,
    /// байты за концом строки не изменяются.
    /// </summary>
    public void AssignComment(string value) =>
        AssignPartial(_data.AsSpan(11, CommentFieldSize), value);

    /// <summary>
    /// Присваивание строки в поле <c>CasArr[level]</c> с обрезкой до 25 знаков: пишутся байт длины и знаки строки,
    /// байты за концом строки не изменяются.
    /// </summary>
    public void AssignCasString(int level, string value)
    {
        ValidateLevel(level);
        AssignPartial(_data.AsSpan(CasArrOffset + ((level - 1) * StrTypeR.Size), StrTypeR.Size), value);
    }

    private static void AssignPartial(Span<byte> field, string value)
    {
        // The first byte of the field is the length, so the usable capacity is one less than the
        // field size.
        var fieldMaxLength = field.Length - 1;
        var encoded = MilezoEncoding.Cp866.GetBytes(value);
        // Over-long text is cut at the byte capacity after CP866 encoding, so the length byte
        // never exceeds the field.
        if (encoded.Length > fieldMaxLength) Array.Resize(ref encoded, fieldMaxLength);
        field[0] = (byte)encoded.Length;
        // Only the encoded bytes are copied. Old bytes past the new length stay in the record.
        encoded.CopyTo(field[1..]);
    }

    /// <summary>
    /// Записывает байт содержимого комментария (<c>Comment[1..56]</c>); <paramref name="index"/> 0-based (0..55).
    /// </summary>
    public void SetCommentContentByte(int index, byte value)
    {
        _data[12 + index] = value;
    }

    /// <summary>
    /// Копия поля <c>CasArr[level]</c>; <paramref name="level"/> 1-based.
    /// </summary>
    public StrTypeR GetCas(int level)
    {
        ValidateLevel(level);
        return new StrTypeR(_data.AsSpan(CasArrOffset + ((level - 1) * StrTypeR.Size), StrTypeR.Size));
    }

    /// <summary>
    /// Копирует байты <paramref name="value"/> в поле <c>CasArr[level]</c>; <paramref name="level"/> 1-based.
    /// </summary>
    public void SetCas(int level, StrTypeR value)
    {
        ValidateLevel(level);
        value.Write(_data.AsSpan(CasArrOffset + ((level - 1) * StrTypeR.Size), StrTypeR.Size));
    }

    /// <summary>
    /// Levels are 1-based, 1..12, matching CasLevels.
    /// </summary>
    private static void ValidateLevel(int level)
    {
        if (level < 1 || level > CasLevels)
            throw new ArgumentOutOfRangeException(nameof(level), level, $"Уровень CasArr должен быть 1..{CasLevels}.");
    }
}
