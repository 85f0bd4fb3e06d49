using Milezo.Core.Accounting;
using Milezo.Core.Records;

namespace Milezo.Core.Journal;

/// <summary>
/// Правка месячных файлов журнала (<c>YYYYMM.F3P</c>): ввод операции с новым ключом, запись и чтение
/// записей по 0-based номеру, штамп комментария (·пользователь·DDMMhhmmss·ключ в последних знаках
/// 56-знакового поля) и индекс ключей <see cref="JournalDatabase"/>.
/// </summary>
public sealed class JournalModifier
{
    const char Mark = (char)183;
    const string UkeyVar = "--UKEY--";

    readonly JournalDatabase _journal;
    readonly ServerClock _clock;

    public JournalModifier(JournalDatabase journal, ServerClock clock)
    {
        _journal = journal;
        _clock = clock;
    }

    /// <summary>Контекст текущего запроса.</summary>
    public Dictionary<string, string>? RequestContext { get; set; }

    /// <summary>Экстрапараметры: в <c>--UKEY--</c> хранится последний выданный ключ.</summary>
    public ExtrdRuntime? Extrd { get; set; }

    /// <summary>Ключ (без буквы месяца) последней введённой операции.</summary>
    public string CurrentUnikey { get; private set; } = "";

    /// <summary>Байт DFN записи: #255 — запятая и полная точность, #254 — запятая, #253 — полная точность.</summary>
    public static byte DfnFun(bool fullAccuracy, bool commaNumbers) =>
        commaNumbers ? (fullAccuracy ? (byte)255 : (byte)254) : fullAccuracy ? (byte)253 : (byte)252;

    /// <summary>Отметка времени <c>DDMMhhmmss</c> (см. <see cref="IntDes.Fun"/>).</summary>
    public static string TimeStampOf(ServerClock clock)
    {
        var d = clock.Today;
        var t = clock.Now;
        return $"{d.Day:00}{d.Month:00}{t.Hour:00}{t.Minute:00}{t.Second:00}";
    }

    /// <summary>
    /// Ввод операции в месяц <paramref name="month"/>. Без <paramref name="append"/> операция получает ключ
    /// и штамп и, если её день не последний в месяце, вставляется на место (ответ false); true — место операции
    /// в конце файла, её надо дописать вызовом с <paramref name="append"/>. С <paramref name="append"/> запись
    /// дописывается в конец месяца; true — успешно.
    /// </summary>
    public bool AddOpToFile(int month, DocRecord doc, bool append, string user, byte dfn)
    {
        if (!append || CurrentUnikey.Length == 0 || UnikeyStamp.SelectUniKey_(doc.Comment, out _) != CurrentUnikey)
        {
            CurrentUnikey = NextUnikey();
            doc.DFN = dfn;
            doc.Comment = ReStamp(doc.Comment, (char)(month + 64) + CurrentUnikey, user);
        }

        int count = Math.Max(_journal.RecordCount(month), 0);
        if (!append)
        {
            long at = count;
            while (at > 0)
            {
                var prev = ReadDoc0(month, at - 1);
                if (prev.Day < doc.Day || (prev.Day == doc.Day && prev.PosInDay <= doc.PosInDay))
                    break;
                at--;
            }

            if (at == count)
                return true;
            Inflate(month, at, doc, count);
            return false;
        }

        try
        {
            int lastDay = count > 0 ? ReadDoc0(month, count - 1).Day : 0;
            using (var fs = new FileStream(_journal.MonthPath(month), FileMode.OpenOrCreate, FileAccess.Write))
            {
                fs.Position = (long)count * DocRecord.Size;
                doc.Write(fs);
            }

            _journal.SetRecordCount(month, count + 1);
            IndexRecord(month, count + 1, doc, ref lastDay, true);
        }
        catch (IOException)
        {
            return false;
        }

        Extrd?.Set(UkeyVar, _journal.MaxUnikey, SuperValue.V);
        return true;
    }

    /// <summary>
    /// Вставка записи на место <paramref name="at"/>: месяц переписывается в INFLATIO.TMP, старый файл на время
    /// замены остаётся как .BAK (его подбирает <see cref="JournalDatabase.Scan"/> после сбоя).
    /// </summary>
    void Inflate(int month, long at, DocRecord doc, int count)
    {
        string path = _journal.MonthPath(month);
        string tmp = Path.Combine(_journal.WorkDirName, "INFLATIO.TMP");
        _journal.SetDayAddr(month, 1, -1);
        int prevDay = 0;
        using (var src = new BufferedStream(File.OpenRead(path)))
        using (var dst = new BufferedStream(File.Create(tmp)))
        {
            for (int n = 1; n <= count + 1; n++)
            {
                var d = n - 1 == at ? doc : DocRecord.Read(src);
                d.Write(dst);
                IndexRecord(month, n, d, ref prevDay, n == count + 1);
            }
        }

        File.Move(path, path + ".BAK");
        File.Move(tmp, path);
        File.Delete(path + ".BAK");
        _journal.SetRecordCount(month, count + 1);
        Extrd?.Set(UkeyVar, _journal.MaxUnikey, SuperValue.V);
    }

    /// <summary>Ключ и адреса дней для записи с 1-based номером <paramref name="n"/>, как их строит Scan.</summary>
    void IndexRecord(int month, int n, DocRecord d, ref int prevDay, bool last)
    {
        string key = UnikeyStamp.SelectUniKey_(d.Comment, out _);
        if (key.Length > 0)
            _journal.NoteUnikey(key, n);
        if (d.Day > prevDay)
        {
            _journal.SetDayAddr(month, prevDay + 1, n - 1);
            prevDay = d.Day;
        }

        if (last && d.Day < 31)
            _journal.SetDayAddr(month, d.Day + 1, n);
    }

    /// <summary>Следующий ключ после наибольшего из журнала, <c>--UKEY--</c> и выданного: AAA-000 → AAA-001 … ZZZ9999.</summary>
    string NextUnikey()
    {
        string max = _journal.MaxUnikey;
        string saved = Extrd?.Get(UkeyVar).S ?? "";
        if (saved.Length == 7 && string.CompareOrdinal(saved, max) > 0)
            max = saved;
        if (string.CompareOrdinal(CurrentUnikey, max) > 0)
            max = CurrentUnikey;
        var k = (max.Length == 7 ? max : "AAA-000").ToCharArray();
        for (int i = 6; i >= 0; i--)
        {
            char lo = i < 3 ? 'A' : i == 3 ? '-' : '0';
            char hi = i < 3 ? 'Z' : '9';
            if (k[i] < hi)
            {
                k[i] = k[i] < lo ? lo : (char)(k[i] + 1);
                return new string(k);
            }

            k[i] = lo;
        }

        throw new InvalidOperationException("Ключи опеpаций исчеpпаны");
    }

    /// <summary>Чтение записи с 0-based номером <paramref name="pos"/>.</summary>
    public DocRecord ReadDoc0(int month, long pos) => _journal.ReadDoc(month, pos + 1);

    /// <summary>Чтение записи с 0-based номером; null — номер вне месяца или ошибка чтения.</summary>
    public DocRecord? ReadDoc0OrNull(int month, long pos)
    {
        if (pos < 0 || pos >= _journal.RecordCount(month))
            return null;
        try
        {
            return ReadDoc0(month, pos);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Запись на место записи с 0-based номером <paramref name="pos"/>.</summary>
    public void WriteDoc(int month, long pos, DocRecord doc)
    {
        using var fs = new FileStream(_journal.MonthPath(month), FileMode.Open, FileAccess.Write);
        fs.Position = pos * DocRecord.Size;
        doc.Write(fs);
    }

    /// <summary>
    /// Штамп комментария: текст (без прежнего штампа) дополняется или обрезается так, чтобы за ним
    /// уместились ·пользователь·DDMMhhmmss·ключ ровно в 56 знаков.
    /// </summary>
    public string ReStamp(string comment, string key, string user)
    {
        string text = UnikeyStamp.SelectCommentFromComment(comment);
        int room = UnikeyStamp.CommentLimit - 13 - key.Length - user.Length;
        text = text.Length > room ? text[..room] : text.PadRight(room);
        return text + Mark + user + Mark + TimeStampOf(_clock) + Mark + key;
    }

    /// <summary>
    /// Если запись <paramref name="pos"/> стоит внутри группы { … }, штампы прочих операций группы получают
    /// новое время, чтобы документы группы были построены заново.
    /// </summary>
    public void RemakeGroupMembers(int month, long pos)
    {
        var cur = ReadDoc0(month, pos);
        long start = -1;
        for (long p = pos - 1; p >= 0; p--)
        {
            var d = ReadDoc0(month, p);
            if (d.Day != cur.Day || RupCompare.EqStrRup(d.GetCas(1).S, "}"))
                break;
            if (RupCompare.EqStrRup(d.GetCas(1).S, "{"))
            {
                start = p;
                break;
            }
        }

        if (start < 0)
            return;
        int count = _journal.RecordCount(month);
        for (long p = start; p < count; p++)
        {
            var d = ReadDoc0(month, p);
            string key = UnikeyStamp.SelectUniKey_(d.Comment, out string ms);
            if (p != pos && key.Length > 0)
            {
                d.Comment = ReStamp(d.Comment, ms + key, UnikeyStamp.SelectUserFromComment(d.Comment));
                WriteDoc(month, p, d);
            }

            if (RupCompare.EqStrRup(d.GetCas(1).S, "}"))
                break;
        }
    }
}
