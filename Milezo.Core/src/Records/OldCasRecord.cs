using System.Buffers.Binary;

namespace Milezo.Core.Records;

/// <summary>
/// Запись дерева видов операций CAS.RUL — 321 байт.
/// </summary>
public sealed class OldCasRecord
{
    /// <summary>Полный размер записи в байтах — <c>321</c>.</summary>
    public const int Size = 321;

    /// <summary>Максимум позиций перечня — <c>15</c>, индексация 1-based.</summary>
    public const int ListLimit = 15;

    /// <summary>
    /// Name is a String[50] at 5..55, and BalloonL follows at 56.
    /// </summary>
    private const int NameFieldSize = 51;
    /// <summary>
    /// BalloonS is a String[200] at 60..260, and List follows at 261.
    /// </summary>
    private const int BalloonFieldSize = 201;
    /// <summary>
    /// List holds 15 4-byte integers: 261 + 15*4 = 321, exactly Size.
    /// </summary>
    private const int ListOffset = 261;

    private readonly byte[] _data;

    /// <summary>Создаёт запись из <b>ровно <see cref="Size"/></b> байт (валидация контрактом).</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public OldCasRecord(ReadOnlySpan<byte> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        _data = data.ToArray();
    }

    /// <summary>Читает одну запись <see cref="Size"/> байт из потока.</summary>
    public static OldCasRecord Read(Stream stream)
    {
        var buf = new byte[Size];
        stream.ReadExactly(buf);
        return new OldCasRecord(buf);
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

    /// <summary>Признак группы at <c>[0]</c>: <c>false</c> — статья, <c>true</c> — группа статей (<c>Group: boolean</c>).</summary>
    public bool Group { get => _data[0] != 0; set => _data[0] = (byte)(value ? 1 : 0); }

    /// <summary>Номер группы at <c>[1..4]</c>.</summary>
    public int Parent
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(1));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(1), value);
    }

    /// <summary>Имя статьи at <c>[5..55]</c> (<c>String[50]</c> с байтом длины).</summary>
    public string Name
    {
        get => PascalString.Read(_data.AsSpan(5, NameFieldSize));
        set => PascalString.Write(_data.AsSpan(5, NameFieldSize), value);
    }

    /// <summary>BalloonL at <c>[56..59]</c> (<c>integer</c>).</summary>
    public int BalloonL
    {
        get => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(56));
        set => BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(56), value);
    }

    /// <summary>BalloonS at <c>[60..260]</c> — Паскаль-строка.</summary>
    public string BalloonS
    {
        get => PascalString.Read(_data.AsSpan(60, BalloonFieldSize));
        set => PascalString.Write(_data.AsSpan(60, BalloonFieldSize), value);
    }

    /// <summary>List[1..15] at <c>[261..320]</c>; <paramref name="index"/> — 1-based.</summary>
    public int GetList(int index)
    {
        ValidateIndex(index);
        // Index 1 is at offset 261 and index 15 at 261 + 56 = 317.
        return BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(ListOffset + ((index - 1) * 4)));
    }

    /// <summary>Записывает List[1..15]; <paramref name="index"/> — 1-based.</summary>
    public void SetList(int index, int value)
    {
        ValidateIndex(index);
        BinaryPrimitives.WriteInt32LittleEndian(_data.AsSpan(ListOffset + ((index - 1) * 4)), value);
    }

    /// <summary>
    /// List indices are 1-based, 1..15. Index 0 would read the tail of BalloonS.
    /// </summary>
    private static void ValidateIndex(int index)
    {
        if (index < 1 || index > ListLimit)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Индекс List должен быть 1..{ListLimit}.");
    }
}
