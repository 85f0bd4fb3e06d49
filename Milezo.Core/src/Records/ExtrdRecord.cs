namespace Milezo.Core.Records;

/// <summary>
/// Запись файла EXTRD.DAT — 256 байт.
/// </summary>
public sealed class ExtrdRecord
{
    /// <summary>Полный размер записи в байтах.</summary>
    public const int Size = 256;

    /// <summary>
    /// The whole 256-byte record is one Pascal string: a length byte plus up to 255 characters.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>Создаёт запись из <b>ровно <see cref="Size"/></b> байт.</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public ExtrdRecord(ReadOnlySpan<byte> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        _data = data.ToArray();
    }

    /// <summary>Читает одну запись <see cref="Size"/> байт из потока.</summary>
    public static ExtrdRecord Read(Stream stream)
    {
        var buf = new byte[Size];
        stream.ReadExactly(buf);
        return new ExtrdRecord(buf);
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

    /// <summary>Полный текст записи Паскаль-строкой.</summary>
    public string Text
    {
        get => PascalString.Read(_data);
        set => PascalString.Write(_data, value);
    }

    /// <summary>Ключ до первого пробела.</summary>
    public string Key
    {
        get
        {
            var text = Text;
            // The key ends at the first space. Text with no space is all key and has an empty
            // payload.
            var separator = text.IndexOf(' ');
            return separator < 0 ? text : text[..separator];
        }
    }

    /// <summary>Полезная нагрузка после ключа.</summary>
    public string Payload
    {
        get
        {
            var text = Text;
            var separator = text.IndexOf(' ');
            // Only the single space after the key is dropped. Further leading spaces stay in the
            // payload.
            return separator < 0 ? string.Empty : text[(separator + 1)..];
        }
    }

    /// <summary>Возвращает true для записи нумерации.</summary>
    public bool IsNumber => Payload.StartsWith("N=", StringComparison.Ordinal);
}
