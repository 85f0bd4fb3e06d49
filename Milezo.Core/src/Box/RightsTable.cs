/*
 * Decodes a rights file, splits it into lines and parses it into one RightsEntry per user, each
 * followed by its indented right descriptors. Authenticate then looks a name/password pair up in
 * the result. Parse reads lines through a LineCursor that skips blank and '*' comment lines and
 * counts every line it consumes, so each error can name its file line. A line at column 0 starts a
 * user. Lines indented by a space are passed to ParseRight, which dispatches on their first symbol
 * to ParseT, ParseR, ParseUserList or ParseP or sets a flag. Every format error is raised as an
 * InvalidDataException that carries the line number.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Milezo.Core.Box;

/// <summary>
/// Таблица прав пользователей, прочитанная из файла прав.
/// </summary>
public sealed partial class RightsTable
{
    /// <summary>Наибольшее число пользователей в файле.</summary>
    public const int UserLimit = 1000;

    /// <summary>Наибольшее число форм в описателе R.</summary>
    public const int RunFormLimit = 80;

    /// <summary>
    /// JLimit and DLimit cap the J and D user lists of one entry, and BranchLimit caps the T
    /// branches of one entry. Each check runs before the add, so exactly the limit is allowed.
    /// </summary>
    public const int JLimit = 68;
    public const int DLimit = 68;
    public const int BranchLimit = 15;

    /// <summary>
    /// An entry's 1-based position here equals the RId that Parse assigns, and that is the number
    /// Authenticate returns.
    /// </summary>
    public List<RightsEntry> Users { get; } = new();

    /// <summary>Имена пользователей в порядке файла прав.</summary>
    public IReadOnlyList<string> UserNames => Users.ConvertAll(u => u.User);

    /// <summary>
    /// 0, если пара имя/пароль не найдена, иначе номер пользователя в таблице (с 1).
    /// </summary>
    public int Authenticate(string user, string pswd)
    {
        // This is a linear scan that returns the first match. The name is compared through
        // MilezoAscii.EqStrLat, while the password must match exactly under string ==.
        for (int i = 0; i < Users.Count; i++)
        {
            if (MilezoAscii.EqStrLat(Users[i].User, user) && Users[i].Pswd == pswd)
            {
                return i + 1;
            }
        }
        return 0;
    }

    // ------------------------------------------------------------------ чтение файла

    public static RightsTable Load(string path, int trueMonth = 12)
    {
        // The explicit check gives a message that names the path.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Нет файла " + path, path);
        }
        return Load(File.ReadAllBytes(path), trueMonth);
    }

    public static RightsTable Load(byte[] fileContent, int trueMonth = 12)
    {
        // The whole file is decoded with MilezoEncoding.Cp866 before splitting, so line breaks are
        // found in decoded text.
        string text = MilezoEncoding.Cp866.GetString(fileContent);
        List<string> lines = SplitLines(text);
        return Parse(lines, trueMonth);
    }

    /// <summary>
    /// CR, LF and CRLF all end a line, and empty lines between breaks are kept so line numbers stay
    /// exact. For example "a\r\nb\n\nc" gives "a", "b", "" and "c". A final terminator adds no
    /// trailing empty line.
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        List<string> lines = new();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                lines.Add(text[start..i]);
                // The LF of a CRLF pair is skipped so it does not yield an extra empty line.
                if (i + 1 < text.Length && text[i + 1] == '\n') { i++; }
                start = i + 1;
            }
            else if (text[i] == '\n')
            {
                lines.Add(text[start..i]);
                start = i + 1;
            }
        }
        // A last line without a terminator is still taken.
        if (start < text.Length)
        {
            lines.Add(text[start..]);
        }
        return lines;
    }

    private static RightsTable Parse(List<string> lines, int trueMonth)
    {
        RightsTable table = new();
        LineCursor cur = new(lines);

        string? s = cur.NextSignificant();
        // An empty file, or one holding only comments and blank lines, yields an empty table.
        if (s == null)
        {
            return table;
        }
        // The first significant line must be a user. NextSignificant never returns an empty or
        // all-space string, so s[0] always exists here and below.
        if (s[0] == ' ')
        {
            throw cur.Error("пробел перед именем пользователя");
        }

        while (true)
        {
            // The check runs before parsing, so 1000 users load and the 1001st throws.
            if (table.Users.Count >= UserLimit)
            {
                throw cur.Error("слишком много пользователей");
            }
            RightsEntry entry = ParseUser(s, table, cur);
            table.Users.Add(entry);
            // RId is the 1-based position just taken in Users.
            entry.RId = table.Users.Count;

            s = cur.NextSignificant();
            if (s == null)
            {
                return table;
            }

            bool spacef = s[0] == ' ';
            // The loop stops when ParseRight does not recognize the symbol. An unindented line
            // whose first character, uppercased, is not E, P, R or T is taken as the next user. An
            // unindented line such as "P" still reaches ParseRight and fails in RequireSpace. An
            // unindented "Petr" returns false there and then becomes a user.
            while (ParseRight(entry, s, spacef, cur, trueMonth))
            {
                s = cur.NextSignificant();
                if (s == null)
                {
                    return table;
                }
                spacef = s[0] == ' ';
                if (!spacef && MilezoAscii.UpCase(s[0]) is not ('E' or 'P' or 'R' or 'T'))
                {
                    break;
                }
            }
            // Only an indented line with an unknown symbol is an error. An unindented one falls
            // through to the outer loop as the next user name.
            if (spacef)
            {
                throw cur.Error("неизвестное описание права \"" + new Fscan(s).Sym + "\"");
            }
        }
    }

    private static RightsEntry ParseUser(string s, RightsTable table, LineCursor cursor)
    {
        Fscan scan = new(s);
        if (!scan.IsIdent)
        {
            throw cursor.Error("неправильное имя пользователя");
        }
        // A duplicate is checked with the same EqStrLat comparison that Authenticate uses.
        if (table.Users.Any(u => MilezoAscii.EqStrLat(u.User, scan.Sym)))
        {
            throw cursor.Error("имя пользователя указано более одного раза");
        }

        RightsEntry entry = new(Truncate(scan.Sym, RightsEntry.NameLimit), "");
        // An optional second symbol is the password, truncated to 12 characters. Any further
        // symbols are ignored.
        if (!scan.Eol)
        {
            scan.Next();
            entry.Pswd = Truncate(scan.Sym, 12);
        }
        return entry;
    }

    private static bool ParseRight(RightsEntry entry, string s, bool spacef, LineCursor cursor, int trueMonth)
    {
        Fscan scan = new(s);
        // The switch is case-sensitive and on the whole symbol. The default returns false without
        // recording the line, so Parse decides whether the line is a new user or an error.
        switch (scan.Sym)
        {
            default:
                return false;

            case "T": RequireSpace(spacef, cursor); ParseT(entry, scan, s, cursor); break;
            case "R": RequireSpace(spacef, cursor); ParseR(entry, scan, cursor); break;
            case "J": RequireSpace(spacef, cursor); ParseUserList(entry.JournalUsers, JLimit, scan, cursor, "J"); break;
            case "D": RequireSpace(spacef, cursor); ParseUserList(entry.DeleteUsers, DLimit, scan, cursor, "D"); break;
            case "E": RequireSpace(spacef, cursor); entry.RightE = true; break;
            case "U": RequireSpace(spacef, cursor); entry.RightU = true; break;
            case "P": RequireSpace(spacef, cursor); ParseP(entry, scan, s, cursor, trueMonth); break;
        }
        // Every recognized descriptor line is kept verbatim.
        entry.RawLines.Add(s);
        return true;
    }

    private static void RequireSpace(bool spacef, LineCursor cursor)
    {
        if (!spacef)
        {
            throw cursor.Error("нет пробела перед описателем права");
        }
    }

    private static void ParseT(RightsEntry entry, Fscan scan, string s, LineCursor cursor)
    {
        while (true)
        {
            scan.Next();
            // A symbol made of two branch marks ends the list.
            if (scan.Sym == "··")
            {
                return;
            }

            if (scan.Sym.Length == 0)
            {
                throw cursor.Error("ошибка");
            }
            // A symbol not wrapped in branch marks ends the list only if the line, after trailing
            // spaces, ends with a branch mark. Otherwise the line is an error.
            if (!(scan.Sym.Length >= 2 && scan.Sym[0] == BranchMark && scan.Sym[^1] == BranchMark))
            {
                for (int i = s.Length - 1; i >= 0; i--)
                {
                    if (s[i] == BranchMark)
                    {
                        return;
                    }
                    if (s[i] != ' ')
                    {
                        throw cursor.Error("неожиданный конец строки в директиве T");
                    }
                }
                return;
            }

            string name = scan.Sym[1..^1];
            BranchRight branch;
            if (MilezoAscii.EqStrLat(name, "ALL"))
            {
                branch = new BranchRight("ALL", "", "");
            }
            else
            {
                // Levels are separated by backticks. For example "·A`B·" gives A, B and "", while
                // four levels such as "·A`B`C`D·" throw.
                string[] levels = name.Split('`');
                if (levels.Length > 3)
                {
                    throw cursor.Error("глубина ветви в описателе права T больше 3");
                }
                branch = new BranchRight(levels[0], levels.Length > 1 ? levels[1] : "", levels.Length > 2 ? levels[2] : "");
            }

            if (entry.Branches.Count >= BranchLimit)
            {
                throw cursor.Error("слишком много ветвей дерева указано");
            }
            entry.Branches.Add(branch);
        }
    }

    private static void ParseR(RightsEntry entry, Fscan scan, LineCursor cursor)
    {
        // Form names may be identifiers or numbers, and commas between them are optional. For
        // example " R F1, 2 F3" adds F1, 2 and F3.
        scan.Next();
        while (true)
        {
            if (!scan.IsIdent && !scan.IsNumber)
            {
                throw cursor.Error("неправильно указано имя формы");
            }
            if (entry.Forms.Count >= RunFormLimit)
            {
                throw cursor.Error("слишком много форм в описателе R");
            }
            entry.Forms.Add(scan.Sym);

            if (scan.Eol)
            {
                break;
            }
            scan.Next();
            if (scan.Sym == ",")
            {
                scan.Next();
            }
        }
    }

    private static void ParseUserList(List<string> list, int limit, Fscan scan, LineCursor cursor, string what)
    {
        // This uses the same list grammar as ParseR, but only identifiers are allowed.
        scan.Next();
        while (true)
        {
            if (!scan.IsIdent)
            {
                throw cursor.Error("неправильно указано имя пользователя");
            }
            if (list.Count >= limit)
            {
                throw cursor.Error("слишком много имен в описателе " + what);
            }
            list.Add(scan.Sym);

            if (scan.Eol)
            {
                break;
            }
            scan.Next();
            if (scan.Sym == ",")
            {
                scan.Next();
            }
        }
    }

    private static void ParseP(RightsEntry entry, Fscan scan, string s, LineCursor cursor, int trueMonth)
    {
        entry.RightP = true;
        entry.PeriodSpec = s;

        // A bare P opens months 1..trueMonth, clamped to 12. With trueMonth 5, indices 0–4 are
        // set, and with trueMonth 0 or less none are.
        if (scan.Eol)
        {
            bool[] all = new bool[MonthsCount];
            for (int i = 0; i < trueMonth && i < MonthsCount; i++)
            {
                all[i] = true;
            }
            entry.PeriodMonths = all;
            return;
        }

        scan.Next();
        if (!scan.IsNumber)
        {
            bool[] months = new bool[MonthsCount];
            // Each uppercase letter A–L sets one month: A is index 0 and L is index 11, so "ACL"
            // sets 0, 2 and 11. The letters must end the line.
            foreach (char c in scan.Sym)
            {
                if (c is < 'A' or > 'L')
                {
                    throw cursor.Error("должно идти отрицательное число или последовательность букв от A до L");
                }
                months[c - 'A'] = true;
            }
            if (!scan.Eol)
            {
                throw cursor.Error("лишние знаки");
            }
            entry.PeriodMonths = months;
            return;
        }

        // Only values from -1 to -12 are accepted, with a small tolerance, and positives are
        // rejected. The value is rounded half to even, so -2.5 counts as 2.
        if (scan.Val is < -12.01 or > -0.99)
        {
            throw cursor.Error("число должно находиться в интервале -1..-12");
        }
        int count = (int)Math.Round(-scan.Val, MidpointRounding.ToEven);
        bool[] closed = new bool[MonthsCount];
        // This marks count months backwards from trueMonth and stops at month 1. With trueMonth 5
        // and -3, indices 4, 3 and 2 are set. With trueMonth 2 and -5, only indices 1 and 0 are
        // set.
        for (int i = trueMonth > MonthsCount ? MonthsCount : trueMonth; i >= 1 && count > 0; i--, count--)
        {
            closed[i - 1] = true;
        }
        entry.PeriodMonths = closed;
    }

    private const int MonthsCount = 12;

    private static string Truncate(string s, int limit) => s.Length <= limit ? s : s[..limit];

    private const char BranchMark = '·';

    // ------------------------------------------------------------------ читатель строк файла

    private sealed class LineCursor
    {
        private readonly List<string> _lines;
        /// <summary>
        /// _pos is the index of the next unread line.
        /// </summary>
        private int _pos;

        public LineCursor(List<string> lines) => _lines = lines;

        /// <summary>
        /// The counter increases for every line consumed, including skipped ones. It therefore
        /// equals the 1-based file line of the last line returned.
        /// </summary>
        public int LineNo { get; private set; }

        /// <summary>Следующая значимая строка: комментарии и пустые строки пропускаются.</summary>
        public string? NextSignificant()
        {
            while (_pos < _lines.Count)
            {
                string s = _lines[_pos++];
                LineNo++;
                if (IsEmpty(s) || s[0] == '*')
                {
                    continue;
                }
                return s;
            }
            return null;
        }

        /// <summary>
        /// The exception is returned rather than thrown, so callers write "throw cur.Error(...)".
        /// </summary>
        public InvalidDataException Error(string message) =>
            new($"Ошибка в файле прав (строка {LineNo}): {message}");

        /// <summary>
        /// A line of only spaces counts as empty, and so does the empty string. A line holding a
        /// tab does not.
        /// </summary>
        private static bool IsEmpty(string s)
        {
            foreach (char c in s)
            {
                if (c != ' ')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
