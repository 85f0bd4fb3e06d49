namespace Milezo.Core.Records;

/// <summary>
/// Запись типа <c>StrTypeR</c>, 26 байт: Паскаль-строка <c>ShortName</c> at <c>[0..10]</c>
/// (1-байтная длина + до 10 знаков), 2 raw-байта CP866 <c>X</c> at <c>[11..12]</c> без Паскаль-длины, Паскаль-строка
/// <c>V</c> at <c>[13..24]</c> (1-байтная длина + до 11 знаков). Тот же 26-байтный блок, что и поле <c>CasArr[level]</c>
/// записи <see cref="DocRecord"/>; строго поверх <c>byte[]</c>, без <c>[StructLayout]</c>-маршалинга.
/// </summary>
public sealed class StrTypeR
{
    /// <summary>Полный размер записи <c>StrTypeR</c> в байтах.</summary>
    public const int Size = 26;

    /// <summary>
    /// 26 bytes: ShortName at 0..10, X at 11..12, V at 13..24, and byte 25 is not covered by any
    /// named field.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>Создаёт запись из <b>ровно <see cref="Size"/></b> байт.</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public StrTypeR(ReadOnlySpan<byte> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        _data = data.ToArray();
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

    /// <summary>Вся запись как Паскаль-строка.</summary>
    public string S
    {
        // S reads the length byte at offset 0, the same byte as ShortName. Its length therefore
        // comes from ShortName, although it may run into X and V.
        get => PascalString.Read(_data);
        set => PascalString.Write(_data, value);
    }

    /// <summary>Короткое имя — Паскаль-строка в первых 11 байтах.</summary>
    public string ShortName
    {
        get => PascalString.Read(_data.AsSpan(0, 0xB));
        set => PascalString.Write(_data.AsSpan(0, 0xB), value);
    }

    /// <summary>2 raw-байта <c>X</c> at <c>[11..12]</c>, без Паскаль-длины.</summary>
    public string X
    {
        get => MilezoEncoding.Cp866.GetString(_data.AsSpan(0xB, 2));
        set
        {
            var b = MilezoEncoding.Cp866.GetBytes(value);
            // Missing characters are padded with zero bytes, and extra characters after the second
            // are dropped.
            _data[0xB] = b.Length > 0 ? b[0] : (byte)0;
            _data[0xC] = b.Length > 1 ? b[1] : (byte)0;
        }
    }

    /// <summary>Ед. изм. — Паскаль-строка в 12 байтах at <c>[13..24]</c>.</summary>
    public string V
    {
        get => PascalString.Read(_data.AsSpan(0xD, 0xC));
        set => PascalString.Write(_data.AsSpan(0xD, 0xC), value);
    }
}
