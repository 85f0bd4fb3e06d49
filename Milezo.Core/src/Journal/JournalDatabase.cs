using System.Globalization;
using Milezo.Core.Box;
using Milezo.Core.Indexes;
using Milezo.Core.Records;

namespace Milezo.Core.Journal;

/// <summary>
/// Содержимое базы журнала за год.
/// <list type="bullet">
/// <item><description>
/// Не материализует in-memory контейнер документов — документы читаются прямым random-access чтением
/// месячного файла через <see cref="ReadDoc"/>.
/// </description></item>
/// <item><description>
/// <see cref="Scan"/> — один проход по всем месячным файлам года: адреса дней, число записей, счётчики
/// операций и индекс уникальных ключей операций.
/// </description></item>
/// </list>
/// </summary>
public sealed class JournalDatabase
{
    /// <summary>Номера месяцев — <c>EngMonth[0..12]</c>.</summary>
    public static readonly string[] EngMonth =
    ["00", "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12"];

    /// <summary>Индекс UniKey операций, заполняемый <see cref="Scan"/>.</summary>
    public OpIndex Unikeys { get; } = new();

    /// <summary>Максимальный UniKey при порядковом сравнении.</summary>
    public string MaxUnikey { get; private set; } = "";

    private readonly string _workDirName;
    private readonly int _year;
    /// <summary>
    /// Index 0 is unused. Months 1..12 start at -1 until Scan finds their file.
    /// </summary>
    private readonly int[] _recordCounts = new int[13];
    /// <summary>
    /// Index [m, 0] is unused. Day addresses are 0-based record numbers, and -1 means not set yet.
    /// </summary>
    private readonly long[,] _dayAddr = new long[13, 32];
    private readonly long[] _opsQns = new long[13];

    private JournalDatabase(string workDirName, int year)
    {
        _workDirName = workDirName;
        _year = year;
        for (var m = 1; m <= 12; m++)
        {
            _recordCounts[m] = -1;
            for (var d = 1; d <= 31; d++) _dayAddr[m, d] = -1;
        }
    }

    /// <summary>
    /// Имя месячного файла — <c>"YYYYMM.F3P"</c>.
    /// </summary>
    public static string Sym(int year, int month)
    {
        // The unsigned cast rejects negative months in the same comparison.
        if ((uint)month >= (uint)EngMonth.Length)
            throw new ArgumentOutOfRangeException(nameof(month), month, "номер месяца вне 0..12");
        return year.ToString(CultureInfo.InvariantCulture) + EngMonth[month] + ".F3P";
    }

    /// <summary>Год журнала.</summary>
    public int Year => _year;

    /// <summary>Имя рабочего каталога.</summary>
    public string WorkDirName => _workDirName;

    /// <summary>
    /// Адрес дня — <c>DayAddr[month, day]</c>, 0-based номер первой записи дня; <c>-1</c> — адреса нет; day 1..31.
    /// </summary>
    public long DayAddr(int month, int day) => _dayAddr[month, day];

    /// <summary>Счётчик <c>OpsQns[month]</c> — число операций месяца, у которых <c>CasArr[1].S</c> не равно <c>"null"</c>.</summary>
    public long OpsQns(int month) => _opsQns[month];

    /// <summary>
    /// Проверка существования месяца — <c>RecordCount[month] >= 0</c>; 1-based month 1..12.
    /// </summary>
    public bool MonthExists(int month) => _recordCounts[month] >= 0;

    /// <summary>
    /// Число записей месяца — <c>RecordCount[month]</c>; <c>-1</c> — месяца нет; 1-based month 1..12.
    /// </summary>
    public int RecordCount(int month) => _recordCounts[month];

    /// <summary>Задаёт число записей месяца; 1-based <paramref name="month"/> 1..12.</summary>
    public void SetRecordCount(int month, int count) => _recordCounts[month] = count;

    /// <summary>Коррекция счётчика <c>OpsQns[month]</c> на <paramref name="delta"/>; 1-based <paramref name="month"/> 1..12.</summary>
    public void AdjustOpsQns(int month, long delta) => _opsQns[month] += delta;

    /// <summary>Записывает адрес <paramref name="addr"/> для дня <paramref name="day"/> и всех последующих дней месяца до 31.</summary>
    public void SetDayAddr(int month, int day, long addr)
    {
        // Filling forward lets a day with no records point to the start of the next day that has
        // records, or to the end of the month.
        for (var d = day; d <= 31; d++) _dayAddr[month, d] = addr;
    }

    /// <summary>
    /// Чтение документа с 1-based номером <b><paramref name="recordNumber"/></b> из файла месяца: offset <c>(n−1)×380</c>; 1-based month 1..12.
    /// </summary>
    public DocRecord ReadDoc(int month, long recordNumber)
    {
        using var fs = OpenMonth(month);
        // No range check: a number beyond RecordCount makes DocRecord.Read throw at end of stream.
        fs.Position = (recordNumber - 1) * DocRecord.Size;
        return DocRecord.Read(fs);
    }

    /// <summary>
    /// Восстанавливает файлы, оставшиеся после прерванной обработки, и сканирует все месячные файлы года:
    /// число записей, адреса дней, счётчики операций и индекс уникальных ключей операций.
    /// </summary>
    /// <exception cref="InvalidDataException">Ключ операции не соответствует месяцу файла или не уникален.</exception>
    public static JournalDatabase Scan(string workDirName, int year)
    {
        // Backups must be resolved before scanning, so each month is counted from the file that
        // remains.
        RecoverInflateLeftovers(workDirName, year);
        var db = new JournalDatabase(workDirName, year);

        for (var m = 1; m <= 12; m++)
        {
            var path = Path.Combine(workDirName, Sym(year, m));
            if (!File.Exists(path)) continue;
            // Integer division ignores a partial trailing record.
            var recordCount = (int)(new FileInfo(path).Length / DocRecord.Size);
            db._recordCounts[m] = recordCount;

            using var fs = new BufferedStream(File.OpenRead(path));
            long prevDay = 0;
            for (var n = 1; n <= recordCount; n++)
            {
                var doc = DocRecord.Read(fs);

                var unikey = UnikeyStamp.SelectUniKey_(doc.Comment, out var month);
                // The month letter must match the file's month: 'A' - '@' = 1 up to 'L' = 12,
                // case-insensitive.
                if (month.Length > 0 && MilezoAscii.UpCase(month[0]) - '@' != m)
                    throw new InvalidDataException($"Опеpация {month}{unikey} встpетилась в {RusMonths.R[m]}");
                if (unikey.Length > 0)
                {
                    // Record numbers stored in the index start at 1, so 0 from Find means the key
                    // is absent.
                    if (db.Unikeys.Find(unikey) != 0)
                        throw new InvalidDataException($"Код опеpации {month}{unikey} ({unikey}) не является уникальным");
                    db.Unikeys.Add(unikey, n);
                    if (string.CompareOrdinal(unikey, db.MaxUnikey) > 0) db.MaxUnikey = unikey;
                }

                // Records are taken to be in day order. Only a larger day starts a new address,
                // and a repeated or smaller day keeps the current one.
                if (doc.Day > prevDay)
                {
                    // Example: days 1,1,3 give day 1 = 0, day 2 = 2 (filled forward), day 3 = 2.
                    db.SetDayAddr(m, (int)prevDay + 1, n - 1);
                    prevDay = doc.Day;
                }

                // After the last record, the following days point past the end. In the example
                // above, days 4..31 = 3 = recordCount.
                if (n == recordCount && doc.Day < 31) db.SetDayAddr(m, doc.Day + 1, n);

                if (doc.GetCas(1).S != "null") db._opsQns[m]++;
            }
        }
        return db;
    }

    private static void RecoverInflateLeftovers(string workDirName, int year)
    {
        for (var m = 1; m <= 12; m++)
        {
            var sym = Path.Combine(workDirName, Sym(year, m));
            var bak = sym + ".BAK";
            if (!File.Exists(bak)) continue;
            // If the month file exists, the backup is redundant and is removed; otherwise the
            // backup becomes the month file.
            if (File.Exists(sym)) File.Delete(bak);
            else File.Move(bak, sym);
        }

        var inflatio = Path.Combine(workDirName, "INFLATIO.TMP");
        // The temporary file from an interrupted run is removed so it does not survive into the
        // next run.
        if (File.Exists(inflatio)) File.Delete(inflatio);
    }

    /// <summary>Путь к месячному файлу года; 1-based month 1..12.</summary>
    public string MonthPath(int month) => Path.Combine(_workDirName, Sym(_year, month));

    /// <summary>
    /// Заносит ключ операции в индекс с 1-based номером записи и учитывает его в <see cref="MaxUnikey"/>.
    /// </summary>
    public void NoteUnikey(string unikey, long recordNumber)
    {
        Unikeys.Add(unikey, recordNumber);
        if (string.CompareOrdinal(unikey, MaxUnikey) > 0) MaxUnikey = unikey;
    }

    private FileStream OpenMonth(int month) => File.OpenRead(MonthPath(month));

}
