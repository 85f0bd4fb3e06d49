using System;
using System.Collections.Generic;
using System.IO;
using Milezo.Core.Box;
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Journal;
using static Milezo.Core.Box.MilezoAscii;
using static Milezo.Core.Journal.RupCompare;

namespace Milezo.Core.Trees;

/// <summary>
/// Компиляция дерева видов операций (cp_t/compile_cas): разбор проводок листьев,
/// поиск файлов программ и учёт использования суммы; таблица имён файлов (fk_table).
/// </summary>
public sealed class CasTreeCompiler
{
    // ключевые слова проводки
    internal const string RussCreateWord = "создать";
    /// <summary>
    /// A debit of "create" and a credit of "document", in either language, mark the posting as
    /// document creation.
    /// </summary>
    internal const string EnglCreateWord = "create";
    internal const string RussDocWord = "документ";
    internal const string EnglDocWord = "document";
    /// <summary>
    /// The break and continue words only take effect with "if" as the credit.
    /// </summary>
    private const string RussBreakWord = "выход";
    private const string EnglBreakWord = "break";
    private const string RussContinueWord = "следующий";
    private const string EnglContinueWord = "continue";
    private const string RussIfWord = "если";
    private const string EnglIfWord = "if";
    private const string RussHotWord = "гоpячая";
    private const string EnglHotWord = "hot";
    private const string RussPointWord = "клавиша";
    private const string EnglPointWord = "key";
    private const string EmptyProvLine = "Пустая стpока в описании пpоводки";
    private const string PragmaError = " ошибка PRAGMA: ";
    private const string NoFile = "Нет файла ";

    /// <summary>
    /// Parsed words are cut to these lengths by Trunc; for example, a 12-character debit keeps its
    /// first 10 characters.
    /// </summary>
    private const int DebetCreditLimit = 10;     // DEBET_CREDIT_LIMIT = 10
    private const int ParameterLimit = 10;       // PARAMETER_LIMIT = 10
    private const int DollarLimit = 15;          // DOLLAR_LIMIT = 15
    private const int FKNameLimit = 8;           // длина имени в fk_table
    /// <summary>
    /// Once 500 names are stored, later names are not added, though their files are still scanned
    /// and cached.
    /// </summary>
    private const int FKTableLimit = 500;        // вместимость fk_table

    private readonly string _workDirName;
    private readonly AccountTree? _accounts;
    /// <summary>
    /// Receives the program name and the document flag, and its result is stored in info.Prog for
    /// each program posting, cached or not.
    /// </summary>
    private readonly Func<string, bool, IReadOnlyList<CmdNode>>? _compileFile;      // необязательная компиляция файла программы
    private readonly List<string> _fkTable = new(FKTableLimit);                      // fk_table: имена файлов программ (имя ≤ 8)
    /// <summary>
    /// The first map is keyed by "RW "/"RO " plus the program name, and the second by full path, so
    /// one file reached through both keys is scanned only once.
    /// </summary>
    private readonly Dictionary<string, (bool usesSumma, bool assignsSumma)> _opindCache = new();
    private readonly Dictionary<string, (bool usesSumma, bool assignsSumma)> _usageByPath = new();

    private CasTreeCompiler(string workDirName, AccountTree? accounts,
                            Func<string, bool, IReadOnlyList<CmdNode>>? compileFile)
    {
        _workDirName = workDirName;
        _accounts = accounts;
        _compileFile = compileFile;
    }

    /// <summary>Текст первой ошибки компиляции или null.</summary>
    public string? ErrorText { get; private set; }

    /// <summary>Таблица имён файлов программ (fk_table) в порядке обхода дерева.</summary>
    public IReadOnlyList<string> FileCoefficientNames => _fkTable;

    /// <summary>Восстановить компилятор с готовой таблицей fk_table.</summary>
    internal static CasTreeCompiler RestoreFromImage(IReadOnlyList<string> fkTable)
    {
        // Only the file table carries over: there is no work directory, no accounts and ErrorText
        // is null.
        var compiler = new CasTreeCompiler("", null, null);
        compiler._fkTable.AddRange(fkTable);
        return compiler;
    }

    /// <summary>cp_t + compile_cas по каждому листу, без справочника счетов.</summary>
    public static CasTreeCompiler Compile(CasTree tree, string workDirName)
    {
        // Without accounts, Prog is set only if a program compiler is given (here never), and
        // PDebet/PCredit are left unresolved.
        var compiler = new CasTreeCompiler(workDirName, null, null);
        compiler.CpT(tree.Root);
        return compiler;
    }

    /// <summary>Полный вариант: формулы компилируются через ExprCompiler, счета ищутся в справочнике, файлы программ компилируются.</summary>
    public static CasTreeCompiler Compile(CasTree tree, string workDirName, AccountTree accounts,
                                          Func<string, bool, IReadOnlyList<CmdNode>> compileFile)
    {
        var compiler = new CasTreeCompiler(workDirName, accounts, compileFile);
        compiler.CpT(tree.Root);
        return compiler;
    }

    /// <summary>
    /// Третье слово строки (слова разделены пробелами); пустая строка, если его нет.
    /// </summary>
    public static string ExtractFileName(string oName)
    {
        // Skips leading spaces, two words and the spaces after them; for "  D1 K2  prog x" it
        // returns "prog", and with fewer than three words it returns "".
        int i = 0, n = oName.Length;
        while (i < n && oName[i] == ' ') i++;
        while (i < n && oName[i] != ' ') i++;
        while (i < n && oName[i] == ' ') i++;
        while (i < n && oName[i] != ' ') i++;
        while (i < n && oName[i] == ' ') i++;
        if (i >= n) return "";
        int first = i;
        while (i < n && oName[i] != ' ') i++;
        return oName.Substring(first, i - first);
    }

    // cp_t
    private void CpT(CasNode p)
    {
        // Leaves are compiled; every other node recurses into its children in link order.
        if (p.IsGroup)
        {
            CompileCas(p);
            return;
        }
        foreach (var (_, child) in p.Children)     // обход ссылок по порядку
        {
            CpT(child);
            if (ErrorText is not null) return;     // первая ошибка прерывает обход
        }
    }

    // compile_cas
    private void CompileCas(CasNode p)
    {
        var info = new CasGroupInfo();
        // The info is attached before parsing, so a leaf that fails keeps a partly filled info
        // object.
        p.GroupInfo = info;
        string oName = p.Name;
        int n = oName.Length, i = 0;
        while (i < n && oName[i] == ' ') i++;
        // A blank line, or a debit with no credit after it, is reported as an empty posting line.
        if (i >= n) { Error(EmptyProvLine); return; }
        int first = i;
        while (i < n && oName[i] != ' ') i++;
        info.ODebet = Trunc(oName.Substring(first, i - first), DebetCreditLimit);
        while (i < n && oName[i] == ' ') i++;
        if (i >= n) { Error(EmptyProvLine); return; }
        first = i;
        while (i < n && oName[i] != ' ') i++;
        info.OCredit = Trunc(oName.Substring(first, i - first), DebetCreditLimit);
        while (i < n && oName[i] == ' ') i++;
        // With only debit and credit, the posting counts as using the sum and no marker words are
        // checked, so a bare "hot key" does not set OHotKey.
        if (i >= n) { info.OUsedSumma = true; return; }     // без хвоста проводка использует сумму
        string suffix = oName.Substring(i);                // хвост после кредита
        string up = UpCaseAscii(suffix);
        info.OMultiLine = up.Contains("MULTILINE", StringComparison.Ordinal);
        // PRAGMA — первое вхождение в хвосте, за ним одно или два числа
        int pg = up.IndexOf("PRAGMA", StringComparison.Ordinal);
        if (pg >= 0)
        {
            var fscan = new Fscan(suffix.Substring(pg + 6));
            // A non-number first token, a non-number second token, or anything after the second
            // number is reported together with the whole posting line.
            if (!fscan.IsNumber) { Error(PragmaError + oName); return; }
            info.OPragma[0] = (long)Math.Round(fscan.Val);
            if (!fscan.Eol)
            {
                fscan.Next();
                if (!fscan.IsNumber) { Error(PragmaError + oName); return; }
                info.OPragma[1] = (long)Math.Round(fscan.Val);
                if (!fscan.Eol) { Error(PragmaError + oName); return; }
            }
        }
        if (EqStrRup(info.ODebet, RussHotWord) || EqStrRup(info.ODebet, EnglHotWord))
            if (EqStrRup(info.OCredit, RussPointWord) || EqStrRup(info.OCredit, EnglPointWord))
            { info.OHotKey = true; return; }
        // проводка-формула: хвост начинается с цифры, '(', '+', '-' или '['
        char first0 = oName[i];
        // i still points at the first tail character: "D K (a+b)" is a formula, while "D K prog 5"
        // names a program.
        bool exprFormula = (first0 >= '0' && first0 <= '9') || first0 == '(' || first0 == '+'
                           || first0 == '-' || first0 == '[';
        bool constFlag, senfwd, sensum;
        if (exprFormula)
        {
            if (_accounts is not null)
            {
                var ec = new ExprCompiler { Accounts = _accounts };
                var r = ec.CompileExpr(suffix, new VarBlock());
                if (r.Error is not null) { Error(r.Error); return; }
                constFlag = r.ConstFlag;
                senfwd = r.UsedSummaFlag;
                // Formulas always count as assigning the sum, so their OUsedSumma reduces to
                // constFlag or senfwd.
                sensum = true;
                info.OConstFlag = r.ConstFlag;
                info.OConstValue = r.ConstValue;
                // Only non-constant formulas get commands; constants keep just OConstValue.
                if (!r.ConstFlag) info.Prog = r.Commands;                   // не-константная проводка
            }
            else
            {
                // "100*2" is constant, while "$+1" is neither constant nor free of a bare "$".
                constFlag = IsConstExpr(suffix);
                senfwd = HasBareDollar(suffix);
                sensum = true;
            }
        }
        else
        {
            // 'создать документ'
            if (EqStrRup(info.ODebet, RussCreateWord) || EqStrRup(info.ODebet, EnglCreateWord))
                if (EqStrRup(info.OCredit, RussDocWord) || EqStrRup(info.OCredit, EnglDocWord))
                    info.ODocument = true;
            // dollar — первое слово хвоста, parameter — второе
            int k = 0;
            while (k < suffix.Length && suffix[k] != ' ') k++;
            // Only the first two tail words are used; any later words are ignored.
            info.ODollar = Trunc(suffix.Substring(0, k), DollarLimit);
            while (k < suffix.Length && suffix[k] == ' ') k++;
            if (k < suffix.Length)
            {
                int fw = k;
                while (k < suffix.Length && suffix[k] != ' ') k++;
                info.OParameter = Trunc(suffix.Substring(fw, k - fw), ParameterLimit);
            }
            constFlag = false;
            // The RW/RO prefix keeps document and non-document uses of one name as separate cache
            // entries.
            string key = (info.ODocument ? "RW " : "RO ") + info.ODollar;
            if (!_opindCache.TryGetValue(key, out var u))
            {
                string fileName = FormBody.RptExt(info.ODollar);
                // The name is appended directly, so _workDirName must already end with a path
                // separator.
                string path = _workDirName + fileName;
                // No cache entry is written on failure.
                if (!File.Exists(path)) { Error(NoFile + fileName); return; }
                if (!_usageByPath.TryGetValue(path, out u))
                {
                    u = ScanSummaUsage(path);
                    _usageByPath.Add(path, u);
                }
                _opindCache.Add(key, u);
                // Runs only the first time a key is seen, so each non-document name enters the
                // table at most once, cut to 8 characters.
                if (!info.ODocument && _fkTable.Count < FKTableLimit) _fkTable.Add(Trunc(info.ODollar, FKNameLimit));
            }
            senfwd = u.usesSumma; sensum = u.assignsSumma;
            if (_compileFile is not null) info.Prog = _compileFile(info.ODollar, info.ODocument);
        }
        // These flags are set only after the tail has been handled, so a failing formula or a
        // missing file leaves them unset.
        if (EqStrRup(info.ODebet, RussBreakWord) || EqStrRup(info.ODebet, EnglBreakWord))
            if (EqStrRup(info.OCredit, RussIfWord) || EqStrRup(info.OCredit, EnglIfWord))
                info.OBreak = true;
        if (EqStrRup(info.ODebet, RussContinueWord) || EqStrRup(info.ODebet, EnglContinueWord))
            if (EqStrRup(info.OCredit, RussIfWord) || EqStrRup(info.OCredit, EnglIfWord))
                info.OContinue = true;
        // Document postings get neither the sum flag nor account lookup.
        if (info.ODocument) return;
        // The flag stays false only for a non-constant posting that assigns "$" without reading
        // it.
        if (constFlag || senfwd || (!sensum && !senfwd)) info.OUsedSumma = true;
        // DEBET/CREDIT — имена счетов ищутся в справочнике
        if (_accounts is not null)
        {
            // Names starting with a marker character such as '@' or '$' are not looked up.
            if (IsPlainAcntName(info.ODebet)) info.PDebet = _accounts.Find(info.ODebet);
            if (IsPlainAcntName(info.OCredit)) info.PCredit = _accounts.Find(info.OCredit);
        }
    }

    /// <summary>Непустое имя, не начинающееся с '#', '$', '*', '=' или '@'.</summary>
    private static bool IsPlainAcntName(string s)
        => s.Length > 0 && s[0] is not ('#' or '$' or '*' or '=' or '@');

    /// <summary>true, если выражение вне кавычек состоит только из цифр, пробелов, точки
    /// и знаков + - * / % &lt; = &gt; &amp; |.</summary>
    private static bool IsConstExpr(string expr)
    {
        // Quoted text is blanked so that its characters do not count.
        string s = StripLiterals(expr);     // текст в кавычках не проверяем
        for (int i = 0; i < s.Length; i++)
        {
            // Letters and brackets fail this test, so a formula such as "(1+2)" is never treated
            // as constant here.
            bool ok = s[i] is >= '0' and <= '9' or ' ' or '+' or '-' or '*' or '/' or '.' or '<' or '=' or '>' or '&' or '|' or '%';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>Встречается ли вне кавычек "$", за которым не следует латинская буква или цифра.</summary>
    private static bool HasBareDollar(string expr)
    {
        string s = StripLiterals(expr);
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '$' && !(i + 1 < s.Length && ((s[i + 1] >= 'A' && s[i + 1] <= 'Z') || (s[i + 1] >= 'a' && s[i + 1] <= 'z') || (s[i + 1] >= '0' && s[i + 1] <= '9'))))
                return true;
        return false;
    }

    /// <summary>Заменяет текст в одинарных кавычках вместе с кавычками на пробелы.</summary>
    private static string StripLiterals(string s)
    {
        // Without quotes the input is returned unchanged.
        if (s.IndexOf('\'') < 0) return s;
        var chars = new char[s.Length];
        bool openQ = false;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\'') openQ = !openQ;
            // Both quote characters and everything between them become spaces, and an unclosed
            // quote blanks the rest of the string; the length is kept, so indexes stay valid.
            chars[i] = openQ || s[i] == '\'' ? ' ' : s[i];
        }
        return new string(chars);
    }

    /// <summary>
    /// Просмотр файла программы: usesSumma — в командах есть отдельный "$",
    /// assignsSumma — есть команда присваивания "$".
    /// </summary>
    private static (bool usesSumma, bool assignsSumma) ScanSummaUsage(string path)
    {
        bool senfwd = false, sensum = false;
        foreach (string line in PasTextFile.ReadLines(path))
        {
            // Only a '*' in the first column marks a comment.
            if (line.Length > 0 && line[0] == '*') continue;     // строка-комментарий
            // Splitting happens after quotes are blanked, so a ';' inside quotes does not split
            // commands.
            foreach (string cmd in StripLiterals(line).Split(';'))
            {
                // первые три непробельных символа команды
                int first = -1, second = -1, third = -1;
                // Records the positions of the first three non-space characters.
                for (int i = 0; i < cmd.Length && third < 0; i++)
                {
                    if (cmd[i] == ' ') continue;
                    if (first < 0) first = i;
                    else if (second < 0) second = i;
                    else third = i;
                }
                if (first < 0) continue;
                // Both "$ = 5" (second character) and "$+=1" (third character) count as assigning
                // the sum.
                bool assignsSumma = cmd[first] == '$' && second >= 0
                                    && (cmd[second] == '=' || (third >= 0 && cmd[third] == '='));
                int start = first;
                if (assignsSumma)
                {
                    sensum = true;
                    // The assignment target's "$" is skipped, so "$=1" sets only assignsSumma,
                    // while "$=$+1" sets both flags.
                    start = first + 1;
                }
                // For "$+=1" the scan starts after the target, finds no other "$", and so sets
                // only sensum.
                for (int i = start; i < cmd.Length; i++)
                    if (cmd[i] == '$' && !(i + 1 < cmd.Length && ((cmd[i + 1] >= 'A' && cmd[i + 1] <= 'Z') || (cmd[i + 1] >= 'a' && cmd[i + 1] <= 'z') || (cmd[i + 1] >= '0' && cmd[i + 1] <= '9'))))
                        senfwd = true;
            }
        }
        // The tuple order is (uses, assigns), matching the cache entries.
        return (senfwd, sensum);
    }

    private void Error(string message)
    {
        // Later errors are ignored.
        if (ErrorText is null) ErrorText = message;   // сохраняется первая ошибка
    }

    private static string Trunc(string s, int limit) => s.Length > limit ? s[..limit] : s;

    private static string UpCaseAscii(string s)
    {
        var chars = new char[s.Length];
        for (int i = 0; i < s.Length; i++) chars[i] = UpCase(s[i]);
        return new string(chars);
    }
}
