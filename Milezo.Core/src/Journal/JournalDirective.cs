/*
 * Builds the reply lines for the J request. With keys in the request text, each key resolves to
 * one operation line or one error line. Otherwise the month files in the header's period are read
 * record by record. Both paths check rights with MayView and format with FormatOp, but only the
 * period scan applies the two server filters.
 */
using System.Text;
using Milezo.Core.Box;
using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Journal;

/// <summary>
/// Выборка J: операции журнала, которые пользователь вправе видеть (свои и пользователей из его списка J),
/// за период желания (день ForDF месяца ForMF — день ForDL месяца ForML) и с серверными фильтрами желания;
/// с ключами в директиве — только эти операции. Строка операции:
/// <c>ключ ДД.ММ сумма пользователь ·вид·вид·…···комментарий·</c> (путь и комментарий — как в директиве O).
/// </summary>
public sealed class JournalDirective
{
    const string E03NoRightJournal = "E-03: нет пpава на пpосмотp опеpаций пользователя ";

    readonly JournalDatabase _journal;
    readonly RequestHeader _header;

    public JournalDirective(JournalDatabase journal, ServerDateContext date, RightsTable rights, CasTree? casTree, RequestHeader header)
    {
        _journal = journal;
        _header = header;
    }

    /// <summary>
    /// Non-blank text is taken as a list of keys and answered one line per key in request order,
    /// error lines included.
    /// </summary>
    public List<string> Run(string s, RightsEntry entry)
    {
        var lines = new List<string>();
        if (s.Trim().Length > 0)
        {
            foreach (string key in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                lines.Add(OneKey(string.Concat(key.Select(MilezoAscii.UpCase)), entry));
            return lines;
        }

        // Months are clamped to 1..12 and the day bounds apply only to the first and last month,
        // so ForMF=3, ForDF=10, ForML=5, ForDL=0 covers 10–31 March, all of April and 1–31 May.
        int mf = Math.Max(_header.ForMF, 1), ml = Math.Min(_header.ForML, 12);
        for (int m = mf; m <= ml; m++)
        {
            if (!_journal.MonthExists(m))
                continue;
            int firstDay = m == mf ? Math.Max(_header.ForDF, 1) : 1;
            int lastDay = m == ml && _header.ForDL > 0 ? _header.ForDL : 31;
            using var fs = new BufferedStream(File.OpenRead(_journal.MonthPath(m)));
            // Records come from one sequential stream, so a record rejected by the day or rights
            // test must still be read to move past it.
            for (int n = 1; n <= _journal.RecordCount(m); n++)
            {
                var d = DocRecord.Read(fs);
                if (d.Day < firstDay || d.Day > lastDay || d.GetCas(1).S == "null" || !MayView(entry, d))
                    continue;
                string line = FormatOp(m, d);
                if (Passes(line, _header.ServerFilter1) && Passes(line, _header.ServerFilter2))
                    lines.Add(line);
            }
        }

        return lines;
    }

    string OneKey(string key, RightsEntry entry)
    {
        // The first letter is the month: 'A' minus 64 gives 1 and 'L' gives 12.
        if (key.Length != 8 || key[0] < 'A' || key[0] > 'L')
            return SimpleDirectives.E18BadKey + key;
        int m = key[0] - 64;
        // A lookup result below 1 gives a negative position and the E-25 answer.
        long pos = _journal.Unikeys.Find(key[1..]) - 1;
        if (pos < 0 || !_journal.MonthExists(m) || pos >= _journal.RecordCount(m))
            return SimpleDirectives.E25NoOpShort + key;
        var d = _journal.ReadDoc(m, pos + 1);
        // The record at that number must carry this very key in its stamp; otherwise the number
        // belongs to another operation in month m and the answer is E-25.
        if (UnikeyStamp.SelectUniKey_(d.Comment, out _) != key[1..])
            return SimpleDirectives.E25NoOpShort + key;
        if (!MayView(entry, d))
            return E03NoRightJournal + UnikeyStamp.SelectUserFromComment(d.Comment);
        return FormatOp(m, d);
    }

    /// <summary>Своя операция или пользователя из списка J (ALL — всех).</summary>
    static bool MayView(RightsEntry entry, DocRecord d)
    {
        string user = UnikeyStamp.SelectUserFromComment(d.Comment);
        // "ALL" in the user's J list grants every user's operations.
        return entry.User == user || entry.JournalUsers.Any(u => u == "ALL" || u == user);
    }

    /// <summary>Пустой фильтр (пробел) пропускает всё; иначе он должен входить в строку операции без учёта регистра.</summary>
    static bool Passes(string line, string filter) =>
        filter.Trim().Length == 0 || Upper(line).Contains(Upper(filter.Trim()), StringComparison.Ordinal);

    static string Upper(string s) => string.Concat(s.Select(RupCompare.RupUpper));

    string FormatOp(int month, DocRecord d)
    {
        string key = UnikeyStamp.SelectUniKey_(d.Comment, out string ms);
        var sb = new StringBuilder();
        sb.Append(ms).Append(key).Append(' ').Append(d.Day.ToString("00")).Append('.').Append(month.ToString("00")).Append(' ');
        sb.Append(FstFormat.Fst(d.Sum, 20, 2, _header.FullAccuracyMode, _header.CommaNumbersMode).Trim()).Append(' ');
        sb.Append(UnikeyStamp.SelectUserFromComment(d.Comment)).Append(' ');
        // Соседние фрагменты делят знак ·: вид ?имя — ··имя·V, комментарий — ···текст.
        var parts = new List<string>();
        // Cas levels are taken up to the first empty name; a '?' level adds three parts, so levels
        // "A" and "?B" with value 5 give ·A··B·5·.
        for (int i = 1; i <= DocRecord.CasLevels; i++)
        {
            var slot = d.GetCas(i);
            string s = slot.S;
            if (s.Length == 0)
                break;
            if (s[0] == '?')
                parts.AddRange(new[] { "", s[1..], slot.V });
            else
                parts.Add(s[0] == '\0' ? "■" + s[1..].Split(' ')[0] : s);
        }

        string comment = UnikeyStamp.SelectCommentFromComment(d.Comment).TrimEnd();
        if (comment.Length > 0)
            parts.AddRange(new[] { "", "", comment });
        sb.Append('·').Append(string.Join("·", parts)).Append('·');
        return sb.ToString();
    }
}
