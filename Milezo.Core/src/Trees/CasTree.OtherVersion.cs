/*
 * Holds the tree of operation kinds and the compiler that turns each of its entries into a
 * CasGroupInfo attached to the node. CpT walks down the tree. Nodes whose IsGroup flag is set are
 * the entries that get compiled. CompileCas splits an entry's name into a debit token, a credit
 * token and a suffix. The suffix is either an expression or a posting file name with a parameter.
 * The compiler caches file scans by key and by path, fills a table of posting file names in
 * first-seen order, and keeps only the first error, which stops the walk.
 */
using System.Collections;
using Milezo.Core.Box;
using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Journal;
using Milezo.Core.Records;

namespace Milezo.Core.Trees;

/// <summary>
/// Дерево видов операций. Чистый аналог FILE_cas.cpp.
/// Загружается из <c>milezo.cas</c>: сначала корневая запись, затем запись каждого занятого слота
/// (ненулевой List), – и так рекурсивно. Запись 321 байт, магия 31415926 в
/// поле BalloonL определяет наличие баллона (хелпа) в BalloonS.
/// </summary>
public sealed class CasTree
{
    /// <summary>
    /// Takes the root built from the file and the number of records consumed while building it.
    /// </summary>
    internal CasTree(CasNode root, int recordCount)
    {
        Root = root;
        RecordCount = recordCount;
    }

    /// <summary>Корень дерева – первая запись файла.</summary>
    public CasNode Root { get; }

    /// <summary>Количество записей, которое прочитали из файла.</summary>
    public int RecordCount { get; }

    /// <summary>Обход в порядке чтения файла.</summary>
    public IEnumerable<CasNode> Preorder()
    {
        // An explicit stack keeps the traversal non-recursive. Children are pushed in reverse, so
        // the lowest slot pops first. For children in slots 2, 5 and 9, the pushes are 9, 5, 2,
        // and 2 is visited next. That gives parent-before-children order, with slots ascending,
        // which matches the order in which the loader reads records.
        var stack = new Stack<CasNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            CasNode node = stack.Pop();
            yield return node;
            for (int k = node.Children.Count - 1; k >= 0; k--)
            {
                stack.Push(node.Children[k].Node); // файл хранит слоты по возрастанию номера
            }
        }
    }
}

/// <summary>
/// Компиляция дерева видов операций – чистый аналог LoadTree+CompileTree+CompileCas+
/// NumerateRulesTree из FILE_cas.cpp (ветка без CAS_PROLOG – основная компиляционная).
/// </summary>
public sealed class CasTreeCompiler
{
    // Слова виртуальных операций (IMPLEMENT.H). В языке допустимы оба написания.
    internal const string RussCreateWord = "создать";
    internal const string EnglCreateWord = "create";
    internal const string RussDocWord = "документ";
    internal const string EnglDocWord = "document";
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

    // Лимиты borland/IMPLEMENT.H.
    private const int DebetCreditLimit = 10; // Max2
    private const int ParameterLimit = 10;
    private const int DollarLimit = 15; // Max4
    private const int FKNameLimit = 8; // MaxFK
    private const int FKTableLimit = 500; // MaxFKT

    private readonly string _workDirName;
    private readonly AccountTree? _accounts;
    /// <summary>
    /// Receives the posting file name and the document flag and returns the compiled commands. It
    /// is null in the simplified mode and in a restored compiler, so Prog is then left unset for
    /// file entries.
    /// </summary>
    private readonly Func<string, bool, IReadOnlyList<CmdNode>>? _compileFile;
    /// <summary>
    /// Filled only with non-document file names, each cut to 8 characters, in the order their keys
    /// are first seen. It stops growing at 500 entries.
    /// </summary>
    private readonly List<string> _fkTable = new(FKTableLimit);

    // AllFiles::Load: один файл может быть операциями с разными именами – анализ один раз по пути.
    private readonly Dictionary<string, (bool UsesSumma, bool AssignsSumma)> _opindCache = new();
    /// <summary>
    /// Keyed by full path, so a file reached under both the "RO " and "RW " keys is read and
    /// scanned just once.
    /// </summary>
    private readonly Dictionary<string, (bool UsesSumma, bool AssignsSumma)> _usageByPath = new();

    private CasTreeCompiler(string workDirName, AccountTree? accounts,
        Func<string, bool, IReadOnlyList<CmdNode>>? compileFile)
    {
        _workDirName = workDirName;
        _accounts = accounts;
        _compileFile = compileFile;
    }

    /// <summary>Восстанавливает таблицу имён файлов проводок, сохранённую первой компиляцией.</summary>
    internal static CasTreeCompiler RestoreFromImage(IReadOnlyList<string> fkTable)
    {
        // A restored compiler has no work folder, accounts or callback. It only carries the name
        // table; ErrorText stays null.
        var compiler = new CasTreeCompiler("", null, null);
        compiler._fkTable.AddRange(fkTable);
        return compiler;
    }

    /// <summary>Порядок записи полных имён файлов проводок (TFileNameTable::Save).</summary>
    public IReadOnlyList<string> FileCoefficientNames => _fkTable;

    // При первой же ошибке компилятор перестаёт описывать модуль (borland: Error на компиляции).
    public string? ErrorText { get; private set; }

    /// <summary>Упрощённый вход: только виды операций, без resolv и парсинга файлов проводок.</summary>
    public static CasTreeCompiler Compile(CasTree tree, string workDirName)
    {
        // With no accounts, expressions are judged by the IsConstExpr/HasBareDollar checks and
        // accounts are not resolved. Posting files must still exist under workDirName, because the
        // existence check and scan run in either mode.
        var compiler = new CasTreeCompiler(workDirName, null, null);
        compiler.CpT(tree.Root);
        return compiler;
    }

    /// <summary>Полная компиляция модуля проводок: виды операций + разрешение счетов и
    /// компиляция файлов проводок.</summary>
    public static CasTreeCompiler Compile(CasTree tree, string workDirName, AccountTree accounts,
        Func<string, bool, IReadOnlyList<CmdNode>> compileFile)
    {
        // Same walk as the simplified entry point, but expressions go through ExprCompiler,
        // accounts are resolved, and each posting file is compiled by the callback.
        var compiler = new CasTreeCompiler(workDirName, accounts, compileFile);
        compiler.CpT(tree.Root);
        return compiler;
    }

    /// <summary>ExtractFileName (AllFiles.cpp): третья лексема имени операции (после счетов
    /// Дт и Кт) – имя файла проводок.</summary>
    public static string ExtractFileName(string oName)
    {
        // Skips leading spaces, the first token, spaces, the second token and spaces, then returns
        // the third token. For "  62 51 pay x" it returns "pay"; with fewer than three tokens it
        // returns "".
        int length = oName.Length;
        int j = 0;
        while (j < length && oName[j] == ' ') j++;
        while (j < length && oName[j] != ' ') j++;
        while (j < length && oName[j] == ' ') j++;
        while (j < length && oName[j] != ' ') j++;
        while (j < length && oName[j] == ' ') j++;
        if (j >= length) return "";
        int b = j;
        while (j < length && oName[j] != ' ') j++;
        return oName[b..j];
    }

    /// <summary>
    /// Compiles entries in slot order, depth first. After a child sets ErrorText, the remaining
    /// siblings and the unvisited ancestors' siblings are skipped.
    /// </summary>
    private void CpT(CasNode p)
    {
        if (p.IsGroup)
        {
            CompileCas(p);
            return;
        }

        foreach (var (_, child) in p.Children)
        {
            CpT(child);
            if (ErrorText != null) return;
        }
    }

    private void CompileCas(CasNode p)
    {
        // The info is attached before parsing, so an entry that fails still carries whatever
        // fields were filled before the error.
        var info = new CasGroupInfo();
        p.GroupInfo = info;
        string oName = p.Name;

        int length = oName.Length;
        int j = 0;
        while (j < length && oName[j] == ' ') j++;
        // A blank or all-space name is an error.
        if (j >= length)
        {
            Error(EmptyProvLine);
            return;
        }

        int b = j;
        while (j < length && oName[j] != ' ') j++;
        // The debit token is cut to 10 characters, and the credit token below is cut likewise.
        info.ODebet = Trunc(oName[b..j], DebetCreditLimit);

        while (j < length && oName[j] == ' ') j++;
        // A name with a single token is an error.
        if (j >= length)
        {
            Error(EmptyProvLine);
            return;
        }

        b = j;
        while (j < length && oName[j] != ' ') j++;
        info.OCredit = Trunc(oName[b..j], DebetCreditLimit);

        while (j < length && oName[j] == ' ') j++;
        if (j >= length)
        {
            // Two tokens and nothing else, such as "62 51", just mark the entry as using the sum.
            // This return also skips the account lookup below.
            info.OUsedSumma = true;
            return;
        }

        // Суффикс после второго счёта: хвост проводки и/или MULTILINE/PRAGMA.
        string suffix = oName[j..];
        // UpCase maps one char to one char, so indexes found in upSuffix are valid in suffix.
        // Slicing is done on the original-case text.
        string upSuffix = UpCaseAscii(suffix);
        // MULTILINE may appear anywhere in the suffix, including inside a file name or an
        // expression.
        info.OMultiLine = upSuffix.Contains("MULTILINE", StringComparison.Ordinal);
        int pragmaPos = upSuffix.IndexOf("PRAGMA", StringComparison.Ordinal);
        if (pragmaPos >= 0)
        {
            var fscan = new Fscan(suffix[(pragmaPos + 6)..]);
            if (!fscan.IsNumber)
            {
                Error(PragmaError + oName);
                return;
            }

            info.OPragma[0] = (long)Math.Round(fscan.Val);
            if (!fscan.Eol)
            {
                fscan.Next();
                if (!fscan.IsNumber)
                {
                    Error(PragmaError + oName);
                    return;
                }

                info.OPragma[1] = (long)Math.Round(fscan.Val);
                if (!fscan.Eol)
                {
                    Error(PragmaError + oName);
                    return;
                }
            }
        }

        // Горячая клавиша: «гоpячая клавиша x» – сам вид операции, без файла проводок.
        if (RupCompare.EqStrRup(info.ODebet, RussHotWord) || RupCompare.EqStrRup(info.ODebet, EnglHotWord))
        {
            if (RupCompare.EqStrRup(info.OCredit, RussPointWord) || RupCompare.EqStrRup(info.OCredit, EnglPointWord))
            {
                // "hot key ..." in either spelling is a bare entry. It needs no file or
                // expression, leaves OUsedSumma false and skips account lookup.
                info.OHotKey = true;
                return;
            }
        }

        char first = oName[j];
        // The first char of the suffix picks the branch: a digit, '(', '+', '-' or '[' means an
        // expression. Anything else means the first suffix token names a posting file.
        bool isExpression = first is >= '0' and <= '9' or '(' or '+' or '-' or '[';
        bool constExpr, usedSumma, usedSummaKnown;
        if (isExpression)
        {
            if (_accounts != null)
            {
                // Each expression is compiled with a fresh VarBlock. A constant keeps only its
                // value; otherwise the command list becomes Prog.
                var expr = new ExprCompiler { Accounts = _accounts }.CompileExpr(suffix, new VarBlock());
                if (expr.Error != null)
                {
                    Error(expr.Error);
                    return;
                }

                constExpr = expr.ConstFlag;
                usedSumma = expr.UsedSummaFlag;
                usedSummaKnown = true;
                info.OConstFlag = expr.ConstFlag;
                info.OConstValue = expr.ConstValue;
                if (!expr.ConstFlag)
                {
                    info.Prog = expr.Commands;
                }
            }
            else
            {
                // Without accounts, textual checks stand in for compilation, and Prog stays unset.
                constExpr = IsConstExpr(suffix);
                usedSumma = HasBareDollar(suffix);
                usedSummaKnown = true;
            }
        }
        else
        {
            // "create document", in either spelling and compared through EqStrRup, marks an entry
            // that opens a document.
            info.ODocument |= (RupCompare.EqStrRup(info.ODebet, RussCreateWord)
                               || RupCompare.EqStrRup(info.ODebet, EnglCreateWord))
                              && (RupCompare.EqStrRup(info.OCredit, RussDocWord)
                                  || RupCompare.EqStrRup(info.OCredit, EnglDocWord));
            // The first suffix token becomes ODollar (at most 15 chars). The next becomes
            // OParameter (at most 10); further tokens are ignored.
            int pos = 0;
            while (pos < suffix.Length && suffix[pos] != ' ') pos++;
            info.ODollar = Trunc(suffix[..pos], DollarLimit);
            while (pos < suffix.Length && suffix[pos] == ' ') pos++;
            if (pos < suffix.Length)
            {
                int start = pos;
                while (pos < suffix.Length && suffix[pos] != ' ') pos++;
                info.OParameter = Trunc(suffix[start..pos], ParameterLimit);
            }

            constExpr = false;

            // The RW/RO prefix keeps document and non-document uses of the same name as separate
            // cache entries. Both still share one scan through the path cache.
            string key = (info.ODocument ? "RW " : "RO ") + info.ODollar;
            if (!_opindCache.TryGetValue(key, out var known))
            {
                string fileName = FormBody.RptExt(info.ODollar);
                // The work folder name is prepended as is, so it has to end with a path separator
                // or be empty.
                string path = _workDirName + fileName;
                if (!File.Exists(path))
                {
                    Error(NoFile + fileName);
                    return;
                }

                if (!_usageByPath.TryGetValue(path, out known))
                {
                    known = ScanSummaUsage(path);
                    _usageByPath.Add(path, known);
                }

                _opindCache.Add(key, known);
                // Only the first sighting of each key can add a name, so repeated entries do not
                // duplicate table rows.
                if (!info.ODocument && _fkTable.Count < FKTableLimit)
                {
                    _fkTable.Add(Trunc(info.ODollar, FKNameLimit));
                }
            }

            usedSumma = known.UsesSumma;
            // From here on, usedSummaKnown carries whether the file assigns $, not whether usage
            // was determined.
            usedSummaKnown = known.AssignsSumma;

            if (_compileFile != null)
            {
                // The callback runs for every entry, even when the file was already seen.
                info.Prog = _compileFile(info.ODollar, info.ODocument);
            }
        }

        // "break if" and "continue if" set these flags in both the expression and the file branch.
        info.OBreak |= (RupCompare.EqStrRup(info.ODebet, RussBreakWord)
                        || RupCompare.EqStrRup(info.ODebet, EnglBreakWord))
                       && (RupCompare.EqStrRup(info.OCredit, RussIfWord) || RupCompare.EqStrRup(info.OCredit, EnglIfWord));
        info.OContinue |= (RupCompare.EqStrRup(info.ODebet, RussContinueWord)
                           || RupCompare.EqStrRup(info.ODebet, EnglContinueWord))
                          && (RupCompare.EqStrRup(info.OCredit, RussIfWord) || RupCompare.EqStrRup(info.OCredit, EnglIfWord));

        if (info.ODocument)
        {
            // Document entries never get OUsedSumma or resolved accounts.
            return;
        }

        // For expressions usedSummaKnown is true, so the result is "constant or has a bare $": "62
        // 51 100" sets it. For files it is set when the file reads a bare $ or never assigns $. A
        // file with "$=a*2" and no other bare $ leaves it false.
        if (constExpr || usedSumma || (!usedSummaKnown && !usedSumma))
        {
            info.OUsedSumma = true;
        }

        if (_accounts != null)
        {
            // Tokens starting with '#', '$', '*', '=' or '@' are not looked up, so PDebet/PCredit
            // stay unset for them.
            if (IsPlainAcntName(info.ODebet))
            {
                info.PDebet = _accounts.Find(info.ODebet);
            }

            if (IsPlainAcntName(info.OCredit))
            {
                info.PCredit = _accounts.Find(info.OCredit);
            }
        }
    }

    /// <summary>Счёт '$','*','=','@','#' – не имя счёта (borland DECLARE_PERSONAL пропускает).</summary>
    private static bool IsPlainAcntName(string s)
        => s.Length > 0 && s[0] is not ('#' or '$' or '*' or '=' or '@');

    /// <summary>Выражение из одних чисел, пробелов и операторов (строки в кавычках не считаются)
    /// можно посчитать на компиляции.</summary>
    private static bool IsConstExpr(string expr)
    {
        // Parentheses and brackets are not in the allowed set, so "100*2" is constant but "(1+2)"
        // is not.
        string s = StripLiterals(expr);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            bool ok = c is >= '0' and <= '9' or ' ' or '%' or '&' or '*' or '+' or '-' or '.' or '/'
                    or '<' or '=' or '>' or '|';
            if (!ok) return false;
        }

        return true;
    }

    /// <summary>Голый $ (без латинской буквы или цифры за ним) вне строк в кавычках.</summary>
    private static bool HasBareDollar(string expr)
    {
        // "$*2" and a trailing "$" count as bare; "$A1+1" does not, because A follows the $.
        string s = StripLiterals(expr);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '$' && (i + 1 >= s.Length
                                || !(s[i + 1] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9')))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Символы строк (между апострофами) и сами апострофы заменены пробелами, длина
    /// сохранена. Непарный апостроф гасит всё до конца строки.</summary>
    private static string StripLiterals(string s)
    {
        // Text without apostrophes is returned unchanged. Otherwise "a'b c'd" becomes "a" followed
        // by five spaces and "d", length 7, so positions still line up with the input.
        if (s.IndexOf('\'') < 0) return s;
        char[] arr = s.ToCharArray();
        bool inside = false;
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i] == '\'')
                inside = !inside;
            if (inside || arr[i] == '\'')
                arr[i] = ' ';
        }

        return new string(arr);
    }

    /// <summary>Сканирует файл проводок: первый признак – в выражениях есть голый $, второй –
    /// есть присваивание $=... в начале оператора.</summary>
    private static (bool UsesSumma, bool AssignsSumma) ScanSummaUsage(string path)
    {
        // Each line starting with '*' is skipped. The rest is split on ';' after literals are
        // blanked, so a ';' inside quotes does not split a statement.
        bool usesSumma = false, assignsSumma = false;
        foreach (string fileLine in PasTextFile.ReadLines(path))
        {
            if (fileLine.Length > 0 && fileLine[0] == '*') continue; // комментарий строки файла
            foreach (string st in StripLiterals(fileLine).Split(';'))
            {
                // Records the positions of the first three non-space chars of the statement.
                int i1 = -1, i2 = -1, i3 = -1;
                for (int i = 0; i < st.Length && i3 < 0; i++)
                {
                    if (st[i] == ' ') continue;
                    if (i1 < 0) i1 = i;
                    else if (i2 < 0) i2 = i;
                    else i3 = i;
                }

                if (i1 < 0) continue;
                // A statement counts as an assignment when it starts with '$' and '=' is the
                // second or third non-space char. "$ = a" and "$+=5" both qualify.
                bool assign = st[i1] == '$' && i2 >= 0 && (st[i2] == '=' || (i3 >= 0 && st[i3] == '='));
                int from = i1;
                if (assign)
                {
                    assignsSumma = true;
                    // Scanning resumes after the assigned $, so the target itself is not counted
                    // as a read.
                    from = i1 + 1;
                }

                for (int i = from; i < st.Length; i++)
                {
                    if (st[i] != '$') continue;
                    if (i + 1 < st.Length
                        && st[i + 1] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9') continue; // $Name – поле базы
                    usesSumma = true;
                }
            }
        }

        return (usesSumma, assignsSumma);
    }

    /// <summary>
    /// Only the first message is kept; later calls leave it unchanged.
    /// </summary>
    private void Error(string message) => ErrorText ??= message;

    private static string Trunc(string s, int limit) => s.Length > limit ? s[..limit] : s;

    private static string UpCaseAscii(string s)
    {
        // Length is preserved, which CompileCas relies on when it reuses indexes found in the
        // uppercased copy.
        char[] arr = s.ToCharArray();
        for (int i = 0; i < arr.Length; i++)
        {
            arr[i] = MilezoAscii.UpCase(arr[i]);
        }

        return new string(arr);
    }
}
