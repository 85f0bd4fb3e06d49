using System.Buffers.Binary;

namespace Milezo.Core.Records;

/// <summary>
/// Rest-блок записи счёта (ACNT.A3P) — 1468 байт (<c>DAcntRestR</c>),
/// смешанные символьные и числовые данные: символьная часть <c>[0..131]</c>, числовая <c>[132..1467]</c>.
/// </summary>
public sealed class AcntRestRecord
{
    /// <summary>Полный размер Rest-блока в байтах — <c>1468</c>.</summary>
    public const int Size = 1468;

    /// <summary>Максимум экстрапараметров — <c>ParamLimit = 9</c>.</summary>
    public const int ParamLimit = 9;

    /// <summary>Число месяцев.</summary>
    private const int MonthCount = 12;

    /// <summary>Размер <c>Name2</c> (<c>String[100]</c> с байтом длины).</summary>
    private const int Name2FieldSize = 101;

    /// <summary>Смещение массива <c>Debet</c> в Rest.</summary>
    private const int DebetOffset = 133;

    /// <summary>Смещение массива <c>Credit</c> в Rest.</summary>
    private const int CreditOffset = 229;

    /// <summary>Смещение блока экстрапараметров в Rest.</summary>
    private const int ParamOffset = 325;

    /// <summary>Размер одного экстрапараметра — <c>127</c> байт.</summary>
    private const int ParamSize = 127;

    /// <summary>
    /// A parameter name is one length byte plus up to 14 characters, at 112..126 of each 127-byte
    /// parameter.
    /// </summary>
    private const int ParamNameFieldSize = 15;

    /// <summary>
    /// Exact-size buffer. All offsets below are relative to the start of the Rest block, not to the
    /// whole record.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>Создаёт Rest-блок из <b>ровно <see cref="Size"/></b> байт (валидация контрактом).</summary>
    /// <exception cref="ArgumentException">Длина не равна <see cref="Size"/>.</exception>
    public AcntRestRecord(ReadOnlySpan<byte> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Ожидается ровно {Size} байт, получено {data.Length}.", nameof(data));
        // The data is copied, so a block returned by AcntRecord.GetRest is detached from its
        // record; write it back with SetRest.
        _data = data.ToArray();
    }

    /// <summary>Читает один Rest-блок <see cref="Size"/> байт из потока.</summary>
    public static AcntRestRecord Read(Stream stream)
    {
        var buf = new byte[Size];
        stream.ReadExactly(buf);
        return new AcntRestRecord(buf);
    }

    /// <summary>Сырое представление Rest-блока.</summary>
    public ReadOnlySpan<byte> Raw => _data;

    /// <summary>Копия Rest-блока в новом массиве.</summary>
    public byte[] GetBytes() => (byte[])_data.Clone();

    /// <summary>Пишет Rest-блок в буфер без вычисленных полей.</summary>
    public void Write(Span<byte> destination)
    {
        if (destination.Length < Size) throw new ArgumentException($"Нужно не менее {Size} байт.", nameof(destination));
        _data.CopyTo(destination);
    }

    /// <summary>Пишет Rest-блок в <paramref name="stream"/> без вычисленных полей.</summary>
    public void Write(Stream stream) => stream.Write(_data);

    /// <summary>
    /// <c>Name2</c> — Паскаль-строка at <c>[0..100]</c>.
    /// </summary>
    public string Name2
    {
        get => PascalString.Read(_data.AsSpan(0, Name2FieldSize));
        set => PascalString.Write(_data.AsSpan(0, Name2FieldSize), value);
    }

    /// <summary>Резервная область <c>[101..124]</c> — 24 байта, читаются дословно, но не интерпретируются.</summary>
    public ReadOnlySpan<byte> ReservedD => _data.AsSpan(Name2FieldSize, 24);

    /// <summary>Резервная область <c>[125..131]</c> — 7 байт, читаются дословно, но не интерпретируются.</summary>
    public ReadOnlySpan<byte> ReservedB => _data.AsSpan(125, 7);

    /// <summary>
    /// <c>KeyF</c> (<c>byte</c>) at <c>[132]</c>.
    /// </summary>
    public byte KeyF { get => _data[132]; set => _data[132] = value; }

    /// <summary>Дебет за месяц — <c>Debet[month]</c>, <c>month</c> 1-based <b>1..12</b>.</summary>
    public double GetDebet(int month) => GetMonthDouble(DebetOffset, month);

    /// <summary>Записывает дебет за месяц; <paramref name="month"/> 1-based <b>1..12</b>.</summary>
    public void SetDebet(int month, double value) => SetMonthDouble(DebetOffset, month, value);

    /// <summary>Кредит за месяц — <c>Credit[month]</c>, <c>month</c> 1-based <b>1..12</b>.</summary>
    public double GetCredit(int month) => GetMonthDouble(CreditOffset, month);

    /// <summary>Записывает кредит за месяц; <paramref name="month"/> 1-based <b>1..12</b>.</summary>
    public void SetCredit(int month, double value) => SetMonthDouble(CreditOffset, month, value);

    /// <summary>Значение V0 экстрапараметра; <paramref name="index"/> 1-based.</summary>
    public double GetParamV0(int index) => ReadParamDouble(index, 0);

    /// <summary>Записывает значение V0 экстрапараметра; <paramref name="index"/> 1-based.</summary>
    public void SetParamV0(int index, double value) => WriteParamDouble(index, 0, value);

    /// <summary>Значение LV экстрапараметра; <paramref name="index"/> 1-based.</summary>
    public double GetParamLV(int index) => ReadParamDouble(index, 8);

    /// <summary>Записывает значение LV экстрапараметра; <paramref name="index"/> 1-based.</summary>
    public void SetParamLV(int index, double value) => WriteParamDouble(index, 8, value);

    /// <summary>
    /// Значение экстрапараметра за месяц, <c>month</c> 1-based <b>1..12</b>,
    /// <paramref name="index"/> 1-based.
    /// </summary>
    public double GetParamV(int index, int month)
    {
        ValidateMonth(month);
        // The 12 monthly values follow V0 at 0 and LV at 8. Month 1 is at 16 and month 12 at 16 +
        // 88 = 104, ending at 111, just before the name at 112.
        return ReadParamDouble(index, 16 + ((month - 1) * 8));
    }

    /// <summary>
    /// Записывает значение экстрапараметра за месяц; <paramref name="month"/> 1-based <b>1..12</b>, <paramref name="index"/> 1-based.
    /// </summary>
    public void SetParamV(int index, int month, double value)
    {
        ValidateMonth(month);
        WriteParamDouble(index, 16 + ((month - 1) * 8), value);
    }

    /// <summary>
    /// Имя экстрапараметра — Паскаль-строка at <c>[112..126]</c> внутри блока экстрапараметра; <paramref name="index"/> 1-based.
    /// </summary>
    public string GetParamName(int index)
    {
        ValidateParam(index);
        var offset = ParamOffset + ((index - 1) * ParamSize) + 112;
        return PascalString.Read(_data.AsSpan(offset, ParamNameFieldSize));
    }

    /// <summary>Записывает имя экстрапараметра; <paramref name="index"/> 1-based.</summary>
    public void SetParamName(int index, string value)
    {
        ValidateParam(index);
        var offset = ParamOffset + ((index - 1) * ParamSize) + 112;
        PascalString.Write(_data.AsSpan(offset, ParamNameFieldSize), value);
    }

    private double GetMonthDouble(int baseOffset, int month)
    {
        ValidateMonth(month);
        // Debet starts at 133 with 8 bytes per month: month 12 is at 133 + 88 = 221, ending at
        // 228, just before Credit at 229.
        return BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(baseOffset + ((month - 1) * 8)));
    }

    private void SetMonthDouble(int baseOffset, int month, double value)
    {
        ValidateMonth(month);
        BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(baseOffset + ((month - 1) * 8)), value);
    }

    private double ReadParamDouble(int index, int fieldOffset)
    {
        ValidateParam(index);
        // Parameter blocks start at 325 with 127 bytes each. Parameter 9 starts at 325 + 8*127 =
        // 1341 and ends at 1467, the last byte of the block.
        return BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(ParamOffset + ((index - 1) * ParamSize) + fieldOffset));
    }

    private void WriteParamDouble(int index, int fieldOffset, double value)
    {
        ValidateParam(index);
        BinaryPrimitives.WriteDoubleLittleEndian(_data.AsSpan(ParamOffset + ((index - 1) * ParamSize) + fieldOffset), value);
    }

    private static void ValidateMonth(int month)
    {
        // Months are 1-based. Month 0 would land on KeyF and the bytes before the array.
        if (month < 1 || month > MonthCount)
            throw new ArgumentOutOfRangeException(nameof(month), month, $"Месяц должен быть 1..{MonthCount}.");
    }

    private static void ValidateParam(int index)
    {
        if (index < 1 || index > ParamLimit)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"Экстрапараметр должен быть 1..{ParamLimit}.");
    }
}
