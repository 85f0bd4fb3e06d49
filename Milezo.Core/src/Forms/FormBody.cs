/*
 * Builds and maintains the list of form entries for a form menu. Build scans the *.rpt files in a
 * working directory and adds fixed separator and heading entries. It gives each entry a numeric Re
 * code, then sorts by Re and name and marks the headings of empty sections. BodyTreeSelection and
 * SetRe3 reclassify entries from the CasTree and from fkTable. RecompileMenu reuses the same list,
 * comparing stored file stamps so that only changed files are recompiled through the caller's
 * delegate. OutBody renders the list as text lines for the entries the caller's rights predicate
 * admits.
 */
using Milezo.Core.Box;
using Milezo.Core.CompUnit;
using Milezo.Core.Trees;

namespace Milezo.Core.Forms;

/// <summary>
/// One row of the form list. Fn "" marks a blank separator, and Fn " " marks a section heading
/// whose text is in Line1; any other Fn is a form name.
/// </summary>
public sealed class FormBodyEntry
{
    /// <summary>
    /// Section code compared numerically when sorting. Build gives 1 to ordinary files, 7 to H-
    /// files, 9 to FIRST, PROTO and LIBRARY, and -1 to NONAME. The fixed separators and headings
    /// use the even codes 0 to 8, BodyTreeSelection sets 5 and SetRe3 sets 3.
    /// </summary>
    public double Re;
    /// <summary>
    /// Packed write time from FileStamp; set to 0 after a failed compile so the next RecompileMenu
    /// call sees a mismatch.
    /// </summary>
    public long Time;
    public long Size;
    /// <summary>
    /// OutBody prints each of these flags as one letter, or '-' when it is false.
    /// </summary>
    public bool DepGed { get; internal set; }
    public bool DepSed { get; internal set; }
    public bool DepCT { get; internal set; }
    public bool DepUser { get; internal set; }
    public bool DepF { get; internal set; }
    public bool DepMF { get; internal set; }
    public bool DepDF { get; internal set; }
    public bool DepDL { get; internal set; }
    public bool DepML { get; internal set; }
    public string Fn = "";
    /// <summary>
    /// First line of the form file, at most Line1Limit characters; for headings, the heading text
    /// followed by ':' or MissingSuffix.
    /// </summary>
    public string Line1 = "";
}

public static class FormBody
{
    internal const string MissingSuffix = " отсутствуют";
    private const string ReportForms = "Отчетные фоpмы";
    private const string CoefficientFiles = "Файлы-коэффициенты";
    private const string DocumentForms = "Фоpмы пеpвичных документов";
    private const string HistoryForms = "Истоpии";
    private const string CommonDefs = "Общие опpеделения";
    /// <summary>
    /// Cap on list size, counting the fixed entries and the system entries as well as scanned
    /// files.
    /// </summary>
    private const int BodyLimit = 1000;
    /// <summary>
    /// Two files whose names share their first ten characters get the same Fn, so a name lookup
    /// finds only the first of them.
    /// </summary>
    private const int FnLimit = 10;
    private const int Line1Limit = 40;
    private const int ScanNameLimit = 20;
    private const string BodyLimitReached = "* * * достигнут пpедельный pазмеp списка фоpм";
    private const string CannotRecompilePrefix = "не могу пеpекомпилиpовать ";
    private const string CannotRecompileFkPrefix = "не могу пеpекомпилиpовать файл-коэффициент ";
    private const string CannotRecompileDocPrefix = "не могу пеpекомпилиpовать пеpвичный документ ";
    private const string UseWOnOffInstead = "используйте W ON, W OFF вместо W FORM";
    private const string FormWord = "фоpма ";
    private const string RecompiledSuffix = " пеpекомпилиpована";
    private const string FileErrorPrefix = "* * * Ошибка в файле ";

    /// <summary>
    /// Upper-cases s and appends ".RPT" unless the text, ignoring trailing spaces, already ends in
    /// .RPT after at least one other character. "form" gives "FORM.RPT" and "a.rpt" gives "A.RPT";
    /// an empty or all-blank string comes back unchanged. Trailing spaces stay in the result, so
    /// "AB " gives "AB .RPT".
    /// </summary>
    public static string RptExt(string s)
    {
        char[] buffer = s.ToCharArray();
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = MilezoAscii.UpCase(buffer[i]);

        string upper = new(buffer);
        int length = upper.Length;
        while (length > 0 && upper[length - 1] == ' ')
            length--;

        if (length == 0)
            return upper;
        // Requiring length 5 means a bare ".rpt" has no name before the suffix, so it becomes
        // ".RPT.RPT".
        if (length >= 5 && upper[length - 1] == 'T' && upper[length - 2] == 'P' && upper[length - 3] == 'R' && upper[length - 4] == '.')
            return upper;

        return upper + ".RPT";
    }

    // Перекомпиляция изменённых форм; компиляция отдельной формы выполняется делегатом compile.
    public static void RecompileMenu(
        string workDirName,
        List<FormBodyEntry> body,
        Func<FormBodyEntry, string, FormProgram> compile,
        List<string> result)
    {
        // Every call rescans the whole directory. Known files are compiled only when their stamp
        // changed, and unknown files are appended at the end without re-sorting the list.
        foreach (string filePath in Directory.GetFiles(workDirName, "*.rpt", FileMasks.AnyCase))
        {
            string fileName = Path.GetFileName(filePath);
            // The name is derived the same way as in Build (upper-case, cut to 20, first .RPT
            // removed), so the lookup hits the entry Build created.
            string formName = UpCaseAscii(fileName);
            if (formName.Length > ScanNameLimit)
                formName = formName[..ScanNameLimit];

            int rptPos = formName.IndexOf(".RPT", StringComparison.Ordinal);
            if (rptPos >= 0)
                formName = formName.Remove(rptPos, Math.Min(4, formName.Length - rptPos));

            // The list keeps names cut to FnLimit characters, so the lookup cuts the same way.
            FormBodyEntry? found = FindBodyElem(body, Trunc(formName, FnLimit));

            if (found is null)
            {
                if (MilezoAscii.EqStrLat(formName, "PROTO"))
                {
                    CannotRecompile(result, CannotRecompilePrefix + formName);
                    continue;
                }
                // At the limit the file is skipped, and the two message lines are added again for
                // each further unlisted file.
                if (body.Count >= BodyLimit)
                {
                    result.Add("");
                    result.Add(BodyLimitReached);
                    continue;
                }
                // A new entry starts with Re 1 and a zero stamp and is compiled right away below.
                found = new FormBodyEntry { Fn = Trunc(formName, FnLimit), Re = 1 };
                body.Add(found);
            }
            else
            {
                var stamp = FileStamp(filePath);
                // Equal time and size mean the file has not changed since its last successful
                // compile, so it is left alone.
                if (found.Time == stamp.time && found.Size == stamp.size)
                    continue;
                if (MilezoAscii.EqStrLat(formName, "FIRST"))
                {
                    CannotRecompile(result, CannotRecompilePrefix + formName);
                    continue;
                }
                if (MilezoAscii.EqStrLat(formName, "PROTO"))
                {
                    CannotRecompile(result, CannotRecompilePrefix + formName);
                    continue;
                }
                // Entries marked 3 by SetRe3 or 5 by BodyTreeSelection are refused, with the
                // message naming their kind.
                if (found.Re == 3)
                {
                    CannotRecompile(result, CannotRecompileFkPrefix + formName);
                    continue;
                }
                if (found.Re == 5)
                {
                    CannotRecompile(result, CannotRecompileDocPrefix + formName);
                    continue;
                }
            }

            // Line1 is refreshed before compiling, so the delegate receives the entry with the
            // file's current first line.
            found.Line1 = PasTextFile.ReadFirstLine(filePath, Line1Limit);

            FormProgram program = compile(found, filePath);

            result.Add("");
            if (program.Error is not null)
            {
                // Report format: prefix, file name, ": ", line:position, then the error text, with
                // a space inserted only if the text does not already start with one.
                string line = FileErrorPrefix + fileName + ": "
                    + program.ErrorLineNum + ":" + program.ErrorPos;
                if (!program.Error.StartsWith(' '))
                    line += " ";
                result.Add(line + program.Error);

                // A real stamp is never 0 because FileStamp's month field is at least 1, so a
                // failing file is retried on every call until it compiles.
                found.Time = 0;
                found.Size = 0;
            }
            else
            {
                // On success the stamp is re-read after compiling, so later calls skip the file
                // until it changes again.
                result.Add(FormWord + formName + RecompiledSuffix);
                (found.Time, found.Size) = FileStamp(filePath);
            }
        }
    }

    /// <summary>
    /// Each refusal adds three lines: a blank line, the message, and the hint about W ON and W OFF.
    /// </summary>
    private static void CannotRecompile(List<string> result, string firstLine)
    {
        result.Add("");
        result.Add(firstLine);
        result.Add(UseWOnOffInstead);
    }

    /// <summary>
    /// Returns a new list. BodyTreeSelection joins workDirName and file names by plain
    /// concatenation, so workDirName must end with a directory separator.
    /// </summary>
    public static List<FormBodyEntry> Build(string workDirName, CasTree casTree, IReadOnlyList<string> fkTable)
    {
        var body = new List<FormBodyEntry>(BodyLimit);

        // Each even Re code gets a separator ("") and a heading (" "). Cp866 byte order puts ""
        // before " " and " " before any printable name. After sorting, each section is therefore
        // separator, heading, then the entries with the next odd code.
        body.Add(new FormBodyEntry { Fn = " ", Line1 = ReportForms, Re = 0 });
        body.Add(new FormBodyEntry { Fn = "", Re = 2 });
        body.Add(new FormBodyEntry { Fn = " ", Line1 = CoefficientFiles, Re = 2 });
        body.Add(new FormBodyEntry { Fn = "", Re = 4 });
        body.Add(new FormBodyEntry { Fn = " ", Line1 = DocumentForms, Re = 4 });
        body.Add(new FormBodyEntry { Fn = "", Re = 6 });
        body.Add(new FormBodyEntry { Fn = " ", Line1 = HistoryForms, Re = 6 });
        body.Add(new FormBodyEntry { Fn = "", Re = 8 });
        body.Add(new FormBodyEntry { Fn = " ", Line1 = CommonDefs, Re = 8 });

        foreach (string filePath in Directory.GetFiles(workDirName, "*.rpt", FileMasks.AnyCase))
        {
            // The check comes before adding, so body never grows past BodyLimit.
            if (body.Count == BodyLimit)
                break;

            string fileName = Path.GetFileName(filePath);
            fileName = UpCaseAscii(fileName);
            if (fileName.Length > ScanNameLimit)
                fileName = fileName[..ScanNameLimit];

            // The H- test uses the first two characters of the upper-cased name, taken before the
            // extension is removed.
            string hPrefix = fileName.Length >= 2 ? fileName[..2] : fileName;

            int rptPos = fileName.IndexOf(".RPT", StringComparison.Ordinal);
            if (rptPos >= 0)
                fileName = fileName.Remove(rptPos, Math.Min(4, fileName.Length - rptPos));
            else
            {
                rptPos = fileName.IndexOf(".rpt", StringComparison.Ordinal);
                if (rptPos >= 0)
                    fileName = fileName.Remove(rptPos, Math.Min(4, fileName.Length - rptPos));
            }

            var elem = new FormBodyEntry
            {
                Fn = Trunc(fileName, FnLimit),
                Re = EqStr("FIRST", fileName) || EqStr("PROTO", fileName) || EqStr("LIBRARY", fileName)
                    ? 9
                    : EqStr("NONAME", fileName)
                        ? -1
                        : EqStr("H-", hPrefix) ? 7 : 1,
                Line1 = PasTextFile.ReadFirstLine(filePath, Line1Limit)
            };

            (elem.Time, elem.Size) = FileStamp(filePath);

            body.Add(elem);
        }

        // System entries __SYS000 to __SYS006 get Re 1 and Line1 from SysFormLine1. '_' has a
        // higher Cp866 byte than digits and Latin capitals, so they sort after names made of
        // those.
        for (int i = 0; i < SysFormLine1.Length; i++)
        {
            if (body.Count >= BodyLimit)
                break;

            body.Add(new FormBodyEntry { Fn = "__SYS00" + i, Re = 1, Line1 = SysFormLine1[i] });
        }

        // Order matters here. BodyTreeSelection sets Re 5 before sorting, so those entries move
        // into the Re 5 section. AddBodyComment needs the sorted order to see which headings are
        // followed directly by a separator. SetRe3 runs last, so the entries it changes keep their
        // sorted place among the Re 1 entries.
        BodyTreeSelection(casTree.Root, workDirName, body);
        SortBody(body);
        AddBodyComment(body);
        SetRe3(body, fkTable);

        return body;
    }

    /// <summary>
    /// Lazily yields one line per entry in list order. It skips separators, entries rejected by
    /// userRightR, and entries whose rounded Re is 2 or 3. Layout: Fn padded to nine columns with
    /// at least one space, an optional dependency column, then Line1, or "?" when Line1 is blank.
    /// </summary>
    public static IEnumerable<string> OutBody(IReadOnlyList<FormBodyEntry> body, Func<string, bool> userRightR, bool withDepends = false)
    {
        foreach (var p in body)
        {
            if (p.Fn == "" || !userRightR(p.Fn))
                continue;

            long re = (long)Math.Round(p.Re);
            if (re is 2 or 3)
                continue;

            // "FORM1" gets four spaces of padding; a nine- or ten-character name gets one.
            string s = p.Fn + new string(' ', Math.Max(9 - p.Fn.Length, 1));
            if (withDepends)
            {
                s += "  ";
                // Headings (Fn " ") get blank padding in place of the flag column.
                if (IsEmpty(p.Fn))
                {
                    s += new string(' ', 11);
                }
                else
                {
                    // 'N' followed by nine flag characters in fixed order, with '-' for each flag
                    // that is false.
                    s += "N" + (p.DepGed ? 'g' : '-') + (p.DepSed ? 's' : '-') + (p.DepCT ? 'c' : '-') + (p.DepUser ? 'u' : '-')
                        + (p.DepF ? 'f' : '-') + (p.DepMF ? '<' : '-') + (p.DepDF ? '<' : '-') + (p.DepDL ? '>' : '-') + (p.DepML ? '>' : '-');
                }
                s += "  ";
            }
            s += IsEmpty(p.Line1) ? "?" : p.Line1;

            yield return s;
        }
    }

    /// <summary>
    /// Walks the tree depth first and does not descend into group nodes. For a group node whose
    /// form file exists and has an entry, that entry becomes Re 5 when the node name contains a
    /// create word and a document word, in either language.
    /// </summary>
    private static void BodyTreeSelection(CasNode p, string workDirName, List<FormBodyEntry> body)
    {
        if (p.IsGroup)
        {
            string name = CasTreeCompiler.ExtractFileName(p.Name);
            name = RptExt(name);

            // Plain concatenation, so this only finds the file when workDirName ends with a
            // separator.
            if (File.Exists(workDirName + name))
            {
                int j = name.IndexOf(".RPT", StringComparison.Ordinal);
                if (j >= 0)
                    name = name.Remove(j, Math.Min(4, name.Length - j));
                else
                {
                    j = name.IndexOf(".rpt", StringComparison.Ordinal);
                    if (j >= 0)
                        name = name.Remove(j, Math.Min(4, name.Length - j));
                }

                // Cut to FnLimit to match the way names are stored in body.
                FormBodyEntry? entry = FindBodyElem(body, Trunc(name, FnLimit));

                if (entry is not null)
                {
                    if (p.Name.Contains(CasTreeCompiler.RussCreateWord, StringComparison.Ordinal) || p.Name.Contains(CasTreeCompiler.EnglCreateWord, StringComparison.Ordinal))
                    {
                        if (p.Name.Contains(CasTreeCompiler.RussDocWord, StringComparison.Ordinal) || p.Name.Contains(CasTreeCompiler.EnglDocWord, StringComparison.Ordinal))
                        {
                            entry.Re = 5;
                        }
                    }
                }
            }

            return;
        }

        foreach (var (_, child) in p.Children)
            BodyTreeSelection(child, workDirName, body);
    }

    /// <summary>
    /// Linear search that returns the first entry whose Fn equals s under EqStr, or null.
    /// Separators and headings never match, because EqStr rejects blank strings.
    /// </summary>
    internal static FormBodyEntry? FindBodyElem(List<FormBodyEntry> body, string s)
    {
        foreach (var entry in body)
        {
            if (EqStr(s, entry.Fn))
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Packs the local LastWriteTime into the MS-DOS date/time layout. Years since 1980 start at
    /// bit 25, month at bit 21, day at bit 16, hour at bit 11 and minute at bit 5, with halved
    /// seconds in the low five bits. Writes at :58 and :59 both give 29, so only Size can tell them
    /// apart.
    /// </summary>
    internal static (long time, long size) FileStamp(string path)
    {
        var info = new FileInfo(path);
        var dt = info.LastWriteTime;
        long time = ((long)(dt.Year - 1980) << 25)
            | ((long)dt.Month << 21)
            | ((long)dt.Day << 16)
            | ((long)dt.Hour << 11)
            | ((long)dt.Minute << 5)
            | (long)(dt.Second / 2);
        return (time, info.Length);
    }

    /// <summary>
    /// Bubble sort that repeats full passes until one pass makes no swap. Lt is true for equal
    /// keys, so equal neighbours are never swapped: the sort is stable and always ends.
    /// </summary>
    private static void SortBody(List<FormBodyEntry> body)
    {
        bool sorted;
        do
        {
            sorted = true;
            for (int j = 0; j < body.Count - 1; j++)
            {
                if (!Lt(body[j], body[j + 1]))
                {
                    (body[j], body[j + 1]) = (body[j + 1], body[j]);
                    sorted = false;
                }
            }
        }
        while (!sorted);
    }

    private static bool Lt(FormBodyEntry a, FormBodyEntry b)
    {
        if (a.Re < b.Re)
            return true;
        if (a.Re > b.Re)
            return false;
        // Ties on Re are broken by the Cp866 bytes of Fn, and equal names count as ordered.
        return CompareFnBytes(a.Fn, b.Fn) <= 0;
    }

    /// <summary>
    /// Compares Cp866 bytes; when one string is a prefix of the other the shorter comes first, so
    /// "" precedes " " and " " precedes "A".
    /// </summary>
    private static int CompareFnBytes(string a, string b)
    {
        byte[] ab = MilezoEncoding.Cp866.GetBytes(a);
        byte[] bb = MilezoEncoding.Cp866.GetBytes(b);
        int len = Math.Min(ab.Length, bb.Length);
        for (int i = 0; i < len; i++)
        {
            if (ab[i] != bb[i])
                return ab[i] - bb[i];
        }
        return ab.Length - bb.Length;
    }

    /// <summary>
    /// A heading followed by a separator, or at the very end of the list, has an empty section and
    /// gets MissingSuffix; any other heading gets ':'. The result is cut to Line1Limit.
    /// </summary>
    private static void AddBodyComment(List<FormBodyEntry> body)
    {
        for (int j = 0; j < body.Count; j++)
        {
            if (body[j].Fn == " ")
                body[j].Line1 = Trunc(body[j].Line1 + (j == body.Count - 1 || body[j + 1].Fn == "" ? MissingSuffix : ":"), Line1Limit);
        }
    }

    /// <summary>
    /// Marks every entry whose name matches an fkTable name under EqStrLat, leaving entries already
    /// at 5 unchanged.
    /// </summary>
    private static void SetRe3(List<FormBodyEntry> body, IReadOnlyList<string> fkTable)
    {
        foreach (string fn in fkTable)
        {
            foreach (var entry in body)
            {
                if (entry.Re != 5 && MilezoAscii.EqStrLat(entry.Fn, fn))
                    entry.Re = 3;
            }
        }
    }

    /// <summary>
    /// First-line texts for the system entries, indexed by the trailing digit of their names.
    /// </summary>
    private static readonly string[] SysFormLine1 =
    [
        "*                            ",
        "*               ",
        "*                  ",
        "*             ",
        "*                       ",
        "*                                   ",
        "*                               "
    ];

    /// <summary>
    /// Ordinal, case-sensitive equality that ignores trailing spaces and is false when either side
    /// is empty or blank. The first characters are compared before trimming, as a quick reject.
    /// "ABC  " equals "ABC", but " " never equals " ".
    /// </summary>
    private static bool EqStr(string s1, string s2)
    {
        int i1 = s1.Length, i2 = s2.Length;
        if (i1 > 0 && i2 > 0 && s1[0] != s2[0])
            return false;
        while (i1 > 0 && s1[i1 - 1] == ' ')
            i1--;
        if (i1 == 0)
            return false;
        while (i2 > 0 && s2[i2 - 1] == ' ')
            i2--;
        if (i2 == 0)
            return false;
        return string.CompareOrdinal(s1[..i1], s2[..i2]) == 0;
    }

    /// <summary>
    /// True for the empty string and for strings made only of spaces.
    /// </summary>
    private static bool IsEmpty(string s)
    {
        foreach (char c in s)
        {
            if (c != ' ')
                return false;
        }
        return true;
    }

    private static string Trunc(string s, int limit) => s.Length > limit ? s[..limit] : s;

    /// <summary>
    /// Applies the same character mapping as RptExt, without touching the suffix.
    /// </summary>
    private static string UpCaseAscii(string s)
    {
        char[] buffer = s.ToCharArray();
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = MilezoAscii.UpCase(buffer[i]);
        return new string(buffer);
    }
}
