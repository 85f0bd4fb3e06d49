/*
 * Compiles form report sources into a flat list of CmdNode commands held in _prog, one source line
 * at a time. CompileFile and CompileFiles each create a fresh compiler, run CompileFileCore on
 * every file, and copy the command list, error position, dependency sets and skip counts into a
 * FormProgram. CompileFileCore reads the file, decrypts it when needed, and hands each line to
 * CompileSource. CompileSource picks a statement handler from the first non-blank characters or
 * from a keyword, and works through ';'-separated statements by blanking the text it has already
 * processed. IF, FOR and WHILE become ':' label nodes plus nodes that name those labels; the label
 * names are built from per-depth counters, _firstOffset and the nesting depth, and the open blocks
 * sit on stack fields that last from line to line.
 */
using Milezo.Core.Accounting;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using System.Globalization;

namespace Milezo.Core.CompUnit;

/// <summary>
/// Компилятор *.RPT-файлов — отчётных форм MILEZO.
/// Отчёты написаны на собственном мини-языке («Форма MILEZO»:
/// FOR/WHILE/IF, присваивания, операторы PRINTSTR/ARRAY/SORT/SEARCH/TOTAL/FACT,
/// циклы по счетам #…, счетные выражения).
/// </summary>
public sealed class FormCompiler : ExprCompiler
{
    /// <summary>
    /// The error texts begin with a space, as most of the other messages in this class do.
    /// </summary>
    private const string IfStackOverflow = " Слишком глубоко вложенный IF";
    private const string NoIfSeen = " Еще не было IF";
    private const string ElseAfterElse = " Уже было ELSE для текущего IF";
    /// <summary>
    /// IfStm rejects a new IF once 30 are open, so the deepest legal nesting is 30 levels.
    /// </summary>
    private const int IfStackLimit = 30;
    /// <summary>
    /// LabelProc increments its parameter count before comparing it with this limit, so a call or
    /// label can take at most 31 parameters.
    /// </summary>
    private const int ParamsLimit = 32;

    /// <summary>
    /// Stack of open IF blocks, one entry per nesting level. An entry holds the number of the
    /// branch now open: 1 after IF, raised by each ELSEIF, and -1 once ELSE has been seen. Its
    /// Count is the current IF depth, and CompileFileCore reports a missing ENDIF if any entry is
    /// left at the end of a file.
    /// </summary>
    private readonly List<int> _ifElseIf = new();

    /// <summary>Счётчики IF по уровням вложенности</summary>
    private readonly List<int> _ifN = new();

    /// <summary>
    /// Mutable copy of the current line. Handlers overwrite characters in it with ';' or blanks to
    /// steer how CompileSource continues through the line.
    /// </summary>
    private char[] _lineChars = Array.Empty<char>();      // текущая стpока
    /// <summary>
    /// In the shown code only CompileFileCore assigns this, always the value 2. Append stamps it on
    /// every node it adds.
    /// </summary>
    private int _srcFile;                                 // m_SrcFile: 1 = incl, 2 = свои
    /// <summary>
    /// When true, CompileSource rolls back the commands of a failing statement and carries on
    /// instead of stopping.
    /// </summary>
    private bool _tolerant;                               // tolerant-компиляция отчётов
    /// <summary>
    /// Added to every IF/FOR/WHILE counter before SpecF turns it into letters. For example, a first
    /// FOR (counter 1) with offset 26 gets id SpecF(27) = "BB" instead of "B".
    /// </summary>
    private int _firstOffset;                             // смещение меток между файлами
    /// <summary>
    /// Gets one entry per skipped statement, so a line can appear more than once when several of
    /// its statements fail.
    /// </summary>
    public readonly List<int> SkippedLines = new();       // пропущенные строки (порядок)

    /// <summary>
    /// Cleared by SetSourceLine for each new line. CompileSource uses it to reject a second '!' on
    /// the same line.
    /// </summary>
    private bool _condOnThisLine;                         // в этой строке уже была «!»

    /// <summary>
    /// Set by MoveStm to the target name as parsed: '$' and ' ' for a $ target, not the remapped
    /// form used in the store node. ForStm reads these right after its MoveStm to learn the loop
    /// variable.
    /// </summary>
    private char _vCh1;                                   // переменная последнего присваивания
    private char _vCh2;

    /// <summary>
    /// Message for statements that are recognised but not compiled. In tolerant mode these are
    /// skipped like any other error.
    /// </summary>
    private static string NotPorted(string what) =>
        " Не перенесён оператор: " + what;

    /// <summary>Число пропущенных операторов (tolerant при CompileFile)</summary>
    public int SkippedStatements { get; private set; }

    /// <summary>Прототипы фактов для FACT/SEARCH/TOTAL.</summary>
    public FactsStore? FactsProto { get; set; }

    /// <summary>Компилирует один файл формы.</summary>
    public static FormProgram CompileFile(string path, AccountTree? accounts = null,
        bool tolerant = false, int firstOffset = 0,
        FactsStore? factsProto = null)
    {
        // A new instance per call, so every stack and label counter starts empty.
        var fc = new FormCompiler
        {
            Accounts = accounts, _tolerant = tolerant,
            _firstOffset = firstOffset, FactsProto = factsProto
        };

        fc.CompileFileCore(path);

        return new FormProgram
        {
            Commands = fc._prog,
            Error = fc.Error,
            ErrorLineNum = fc.ErrorLineNum,
            ErrorPos = fc.ErrorPos,
            DependMF = fc.DependMF,
            DependML = fc.DependML,
            DependDF = fc.DependDF,
            DependDL = fc.DependDL,
            DependCT = fc.DependCT,
            DependUser = fc.DependUser,
            DependGed = fc.DependGed,
            DependSed = fc.DependSed,
            SkippedStatements = fc.SkippedStatements,
            SkippedLines = fc.SkippedLines
        };
    }

    /// <summary>
    /// Compiles several files into one program. _lineNum is reset per file, so ErrorLineNum is
    /// relative to the file that failed. Because CompileFileCore checks for an open IF at the end
    /// of each file, an IF cannot span two files.
    /// </summary>
    public static FormProgram CompileFiles(IReadOnlyList<string> paths, AccountTree? accounts = null,
        bool tolerant = false, int firstOffset = 0,
        FactsStore? factsProto = null)
    {
        var fc = new FormCompiler
        {
            Accounts = accounts, _tolerant = tolerant,
            _firstOffset = firstOffset, FactsProto = factsProto
        };
        // файлы компилируются как склейка исходников: счётчики меток НЕ сбрасываются
        foreach (string path in paths)
        {
            fc.CompileFileCore(path);
            // The first failing file ends the run; the files after it are not read.
            if (fc.Error != null) break;
        }
        return new FormProgram
        {
            Commands = fc._prog,
            Error = fc.Error,
            ErrorLineNum = fc.ErrorLineNum,
            ErrorPos = fc.ErrorPos,
            DependMF = fc.DependMF,
            DependML = fc.DependML,
            DependDF = fc.DependDF,
            DependDL = fc.DependDL,
            DependCT = fc.DependCT,
            DependUser = fc.DependUser,
            DependGed = fc.DependGed,
            DependSed = fc.DependSed,
            SkippedStatements = fc.SkippedStatements,
            SkippedLines = fc.SkippedLines
        };
    }

    /// <summary>
    /// Index in _prog of the latest '!' node, or -1 before the first. Each new '!' stores its own
    /// index in the previous one's NextIfIndex, which chains all line conditions of the compilation
    /// in order.
    /// </summary>
    private int _lastExcl = -1;              // позиция последней "!" (m_LastExcl)
    /// <summary>
    /// One entry per open FOR: 1 for TO, 2 for DOWNTO. EndForStm uses it to choose the closing
    /// opcode.
    /// </summary>
    private readonly List<int> _forN = new();              // стек FOR (m_FORN)
    /// <summary>
    /// Only the Count of this stack matters, because every entry is 1. It gives the WHILE depth and
    /// lets ConditionStm and EndWhileStm test for open loops.
    /// </summary>
    private readonly List<int> _whileN = new();              // стек WHILE (m_WHILEN)
    /// <summary>
    /// Counters per FOR depth, never reset, like _ifN. The value at a level is the id of the most
    /// recent FOR opened there, which is the one EndForStm closes.
    /// </summary>
    private readonly List<int> _forNCounters = new();
    private readonly List<int> _whileNCounters = new();
    /// <summary>
    /// The loop variable of each open FOR, pushed by ForStm and popped by EndForStm together with
    /// _forN.
    /// </summary>
    private readonly List<char> _forVarC1 = new();         // стек переменных FOR
    private readonly List<char> _forVarC2 = new();

    private void CompileFileCore(string path)
    {
        List<string> lines;
        try
        {
            // The raw bytes are checked for encryption before line splitting, so encrypted and
            // plain forms go through the same reader.
            var raw = File.ReadAllBytes(path);
            if (EncryptedForms.IsEncrypted(raw)) raw = EncryptedForms.Decrypt(raw);
            lines = PasTextFile.ReadLines(raw);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read and access failures are both reported as a missing file, and the file is then
            // abandoned.
            CompilerError("Нет файла " + path);
            return;
        }
        catch (InvalidDataException ex) { CompilerError(ex.Message); return; }
        // Без ресурса ключа расшифровщик не загружается: ответом служит его собственный текст ошибки.
        catch (TypeInitializationException ex) { CompilerError(ex.InnerException?.Message ?? ex.Message); return; }
        // Line numbers restart for each file. Label counters and the '!' chain are kept, which is
        // what lets CompileFiles glue files together.
        _srcFile = 2;
        _lineNum = 0;
        ConstFlagClear();
        foreach (string raw in lines)
        {
            _lineNum++;
            SetSourceLine(raw);
            // Every line starts with readOnly false and pass 1; CompileSource changes both only
            // for later statements on the same line.
            CompileSource(false, 1);
            // Compilation stops at the first error that CompileSource leaves set. In tolerant mode
            // this happens only for errors that bypass its recovery block.
            if (Error != null) return;
        }
        // Only IF blocks are checked here; FOR and WHILE stacks are not checked at end of file.
        if (_ifElseIf.Count != 0)
            CompilerError(" Тpебуется ENDIF чтобы завеpшить IF");
    }

    private void ConstFlagClear()
    {
    }

    private void SetSourceLine(string line)
    {
        // The char array and the string start with the same text. Handlers edit _lineChars, and
        // CompileSource rebuilds _source from it after each ';'.
        _lineChars = line.ToCharArray();
        _source = line;
        _condOnThisLine = false;
        GetSource();
    }

    /// <summary>
    /// Директива «!» — условие строки.
    /// </summary>
    private void ConditionStm()
    {
        // A line condition is allowed only outside IF, FOR and WHILE blocks, so the chained '!'
        // nodes never sit inside structured code.
        if (_ifElseIf.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи IF"); return; }
        if (_forN.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи FOR"); return; }
        if (_whileN.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи WHILE"); return; }

        _condOnThisLine = true;
        Append('!');
        // Links the previous condition node forward to this one.
        if (_lastExcl >= 0)
            _prog[_lastExcl].NextIfIndex = _prog.Count - 1;
        _lastExcl = _prog.Count - 1;
        NextCh();

        // Throughout this class, a _ch of '\r' marks the end of the line. A bare '!' therefore
        // emits only the marker node, with no expression.
        if (_ch == '\r') return;     // «!» без условия

        Expression();
        if (Error != null) return;
        // The '"' command is appended after the condition's expression commands, closing the
        // condition.
        Append('"');
    }

    private void RenameFileStm()
    {
        // _pos is treated as a 1-based column, with _source[_pos - 1] the current character, so
        // adding the keyword length steps over "RENAMEFILE".
        _pos += 10;                       // после "RENAMEFILE"
        NextCh();
        Expression();
        if (Error != null) return;
        // Both error branches give the same message: TO must follow the first operand, and
        // anything else is rejected.
        if (MilezoAscii.UpCase(_ch) == 'T')
        {
            if (GetWordLexem() != "TO") { CompilerError("После RENAMEFILE s должно следовать TO"); return; }
            GetNonBlank();
            Expression();
            if (Error != null) return;
            // Emitted after both expressions, so the old and the new name precede the 'Ç' command.
            Append('Ç');
        }
        else
        {
            CompilerError("После RENAMEFILE s должно следовать TO");
        }
    }

    /// <summary>
    /// Same shape as LoadDirStm, LoadTxtStm and LoadBinStm: skip the keyword, compile one
    /// expression, then append the opcode after its operand.
    /// </summary>
    private void DeleteFileStm()
    {
        _pos += 10;                       // после "DELETEFILE"
        NextCh();
        Expression();
        if (Error != null) return;
        Append('È');
    }

    private void LoadDirStm()
    {
        _pos += 7;                        // после "LOADDIR"
        NextCh();
        Expression();
        if (Error != null) return;
        Append('É');
    }

    private void LoadTxtStm()
    {
        _pos += 7;                        // после "LOADTXT"
        NextCh();
        Expression();
        if (Error != null) return;
        Append('Ê');
    }

    private void LoadBinStm()
    {
        _pos += 7;                        // после "LOADBIN"
        NextCh();
        Expression();
        if (Error != null) return;
        Append('Ë');
    }

    /// <summary>
    /// Компилирует текущую стpоку исходника (операторы через ';') в промежуточный код.
    /// </summary>
    private void CompileSource(bool readOnly, int npass)
    {
        // Each pass compiles one statement. The loop goes on only while the statement ended on a
        // ';', or while tolerant recovery finds a ';' further on.
        while (true)
        {
            // Error is cleared at the start of every statement, so the checks below see only this
            // statement's failure.
            Error = null;
            // The size of _prog before this statement, the point that tolerant recovery rolls back
            // to.
            int statementStart = _prog.Count;

            char ch1, ch2, ch3, ch4;
            ComputeCh14(out ch1, out ch2, out ch3, out ch4);

            // The condition heads the else-if chain below, so the "!" line is not also compiled
            // as printed text.
            if (ch1 == '!')
            {
                if (_condOnThisLine)
                { CompilerError(" Диpектива \"!\" должна быть пеpвой и единственной в стpоке"); return; }
                ConditionStm();
            }
            else if (ch1 == '?')
            {
                QuestionStm();
            }
            else if ((IsLetter(ch1) || ch1 == '$') && ((ch2 == '=') || (ch3 == '=')))
            {
                MoveStm();
            }
            else if (ch1 == '#')
            {
                LoopStm();
            }
            else if (ch1 == ':')
            {
                LabelProc(':');
            }
            else if (ch1 == '[')
            {
                // A statement that starts with '[' is compiled as an expression followed by the
                // 'y' command.
                Expression();
                Append('y');
            }
            else if (IsKeyword("GOTO"))      // GOTO
            {
                LabelProc('g');
            }
            else if (IsKeyword("CALL"))      // CALL
            {
                LabelProc('c');
            }
            else if (IsKeyword("STOP"))      // STOP
            {
                // The keyword is skipped only if the line is long enough to hold it.
                if (_lineChars.Length >= _pos + 4) _pos += 4;
                Append('x');
            }
            else if (IsKeyword("LOCAL"))     // LOCAL — локальные переменные
            {
                // Each name is one letter plus an optional letter or digit. "LOCAL A, B2" emits
                // V(A,'?') and V(B,'2'), where '?' marks a missing second character.
                _pos += 5;   // len("LOCAL")
                NextCh();
                if (!IsLetter(_ch)) { CompilerError("Должен идти список пеpеменных"); return; }
                while (true)
                {
                    char vC1 = MilezoAscii.UpCase(_source[_pos - 1]);
                    char vC2 = _pos >= _source.Length ? '?' : MilezoAscii.UpCase(_source[_pos]);
                    if (vC2 is not (>= 'A' and <= 'Z' or >= '0' and <= '9')) vC2 = '?';
                    if (vC2 != '?') _pos++;
                    Append(new CmdNode { Cmd = 'V', C1 = vC1, C2 = vC2 });
                    NextCh();
                    if (_ch != ',') break;
                    NextCh();
                }
            }
            else if (IsKeyword("RETURN"))    // RETURN
            {
                // With parentheses, the value is compiled and followed by 'd'; without them, 'z'
                // is emitted. Both forms end with 'u'.
                if (_lineChars.Length >= _pos + 6) _pos += 6;
                int saveReturn = _pos;           // _pos указывает после "RETURN"
                NextCh();
                if (_ch == '(')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    Append('d');
                    if (_ch != ')') { CompilerError(CloseParenExpected); return; }
                    NextCh();
                }
                else
                {
                    // Rewinds to just after the keyword, so the character peeked by NextCh is left
                    // for the ';' test in CompileSource.
                    _pos = saveReturn;
                    Append('z');
                }
                Append('u');
            }
            else if (IsKeyword("IF"))        // IF
            {
                IfStm();
            }
            else if (IsKeyword("ELSEIF"))    // ELSEIF — закрывает текущую ветвь и открывает условную
            {
                _pos += 6;
                ElseIfStm();
            }
            else if (IsKeyword("ELSE"))      // ELSE
            {
                _pos += 4;   // after "ELSE"
                ElseStm();
                // If anything non-blank follows ELSE, the character after the keyword becomes ';'.
                // "ELSE A=1" then continues as a new statement "A=1" on the next pass.
                if (Error == null && _pos <= _lineChars.Length)
                {
                    bool other = false;
                    for (int t = _pos; t <= _lineChars.Length; t++)
                        if (_lineChars[t - 1] != ' ') { other = true; break; }
                    if (other) _lineChars[_pos - 1] = ';';
                }
            }
            else if (IsKeyword("ENDIF"))     // ENDIF
            {
                _pos += 5;
                EndIfStm();
            }
            else if (IsKeyword("FOR") || IsKeyword("ENDFOR"))
            {
                // "ENDFOR" does not start with "FOR", so this inner test is what tells the two
                // apart once the branch is entered.
                if (IsKeyword("ENDFOR"))
                { _pos += 6; EndForStm(); }
                else ForStm();
            }
            else if (IsKeyword("WHILE") || IsKeyword("ENDWHILE"))
            {
                if (IsKeyword("ENDWHILE"))
                { _pos += 8; EndWhileStm(); }
                else
                    WhileStm();
            }
            else if (IsKeyword("ARRAY"))     // ARRAY
            {
                // Each name in the list is a single character: '%' yields a '¾' node, and a letter
                // yields a ')' node with NFun 0.
                _pos += 5;
                NextCh();
                while (true)
                {
                    char c1 = MilezoAscii.UpCase(_ch);
                    if (!IsLetter(c1) && c1 != '%')
                    {
                        CompilerError("Должна идти лат. буква (имя массива)");
                        return;
                    }
                    if (c1 == '%')
                    {
                        Append(new CmdNode { Cmd = '¾' });
                    }
                    else
                    {
                        Append(new CmdNode { Cmd = ')', C1 = c1, C2 = ' ', NFun = 0 });
                    }
                    NextCh();
                    if (_ch != ',') break;
                    NextCh();
                }
            }
            else if (IsKeyword("SORT"))
            {
                // Only "SORT ARRAY a" or "SORT ARRAY a, b" compile. The result is a ')' node with
                // NFun 1 and the second name left as ' ' when absent.
                for (int i = 0; i < 4; i++) NextCh();
                string keyword = GetLexem();
                keyword = new string(keyword.Select(MilezoAscii.UpCase).ToArray());
                if (keyword == "BUFFER") { CompilerError(NotPorted("sort buffer")); return; }
                if (keyword != "ARRAY") { CompilerError("Должно идти BUFFER или ARRAY"); return; }
                NextCh();
                char c1 = MilezoAscii.UpCase(_ch);
                if (!IsLetter(c1)) { CompilerError("Должна идти лат. буква (имя массива)"); return; }
                NextCh();
                char c2 = ' ';
                if (_ch == ',')
                {
                    NextCh();
                    c2 = MilezoAscii.UpCase(_ch);
                    if (!IsLetter(c2)) { CompilerError("Должна идти лат. буква (имя массива)"); return; }
                    NextCh();
                }
                // The default second name is ' ' and the first must be a letter, so this fires
                // only when the same letter is given twice.
                if (c1 == c2) { CompilerError(" Массивы совпадают"); return; }
                Append(new CmdNode { Cmd = ')', C1 = c1, C2 = c2, NFun = 1 });
            }
            else if (IsKeyword("EVERYDAY") || IsKeyword("EVERYDEBET") || IsKeyword("EVERYOPERATION") ||
                     IsKeyword("PROLOG") || IsKeyword("EPILOG"))
            {
                CompilerError(NotPorted("разделы EVERY*/PROLOG/EPILOG"));
            }
            else if (IsKeyword("FACT"))      // FACT
            {
                FactStm();
            }
            else if (IsKeyword("SEARCH"))    // SEARCH — поиск факта по выражению
            {
                SearchTotalStm('S');
            }
            else if (IsKeyword("TOTAL"))     // TOTAL — суммирование фактов
            {
                SearchTotalStm('T');
            }
            else if (IsKeyword("NEWS"))      // NEWS
            {
                SearchTotalStm('N');
            }
            else if (IsKeyword("REWIND"))    // REWIND
            {
                RewindStm();
            }
            else if (IsKeyword("ERASE"))     // ERASE
            {
                SearchTotalStm('e');
            }
            else if (IsKeyword("NERASE"))    // NERASE
            {
                SearchTotalStm('n');
            }
            else if (IsKeyword("PRINTSTR"))  // PRINTSTR
            {
                BasicPrintStm();
            }
            else if (IsKeyword("RENAMEFILE"))  // RENAMEFILE
            {
                RenameFileStm();
            }
            else if (IsKeyword("DELETEFILE"))  // DELETEFILE
            {
                DeleteFileStm();
            }
            else if (IsKeyword("LOADDIR"))
            {
                LoadDirStm();
            }
            else if (IsKeyword("LOADTXT"))
            {
                LoadTxtStm();
            }
            else if (IsKeyword("LOADBIN"))
            {
                LoadBinStm();
            }
            else if (IsKeyword("SELECT") || IsKeyword("LSOLVE") || IsKeyword("INVERTM") ||
                     IsKeyword("LOCAL") || IsKeyword("DELETEOBSOLETE") ||
                     IsKeyword("MAKEPNG") || IsKeyword("ERROR"))
            {
                // The error text names the statement by the first blank-delimited word of what is
                // left of the line.
                CompilerError(NotPorted("оператор " + FirstWord()));
            }
            else
            {
                // строки, начинающиеся с '*', — служебные директивы печати
                if (_source.Length > 0 && _source[0] == '*')
                {
                    string head4 = _source.Length >= 4 ? _source[..4] : _source;
                    string head5 = _source.Length >= 5 ? _source[..5] : _source;
                    if (head4 == "*{{{") { Append(new CmdNode { Cmd = (char)128 }); return; }
                    if (head4 == "*}}}") { Append(new CmdNode { Cmd = (char)129 }); return; }
                    if (head4 == "*,on") { Append(new CmdNode { Cmd = '¿' }); return; }
                    if (head5 == "*,off") { Append(new CmdNode { Cmd = 'À' }); return; }
                    if (head4 == "*.on") { Append(new CmdNode { Cmd = 'Á' }); return; }
                    if (head5 == "*.off") { Append(new CmdNode { Cmd = 'Â' }); return; }
                    if (head5 == "*.,df") { Append(new CmdNode { Cmd = 'Ã' }); }
                    return;
                }
                // Anything else is a print line of literal text and fields.
                SimpleLineProc(readOnly);
            }
            // Tolerant mode: every command this statement emitted since statementStart is removed,
            // so no partial code is left. The line is recorded, and parsing resumes after the next ';'
            // on the line. If there is no ';', the rest of the line is dropped.
            if (Error != null)
            {
                // Only errors that reach this point are recovered. Branches above that return
                // straight out of CompileSource keep Error set, and CompileFileCore then stops.
                if (!_tolerant) return;
                _prog.RemoveRange(statementStart, _prog.Count - statementStart);
                Error = null;
                SkippedStatements++;
                SkippedLines.Add(_lineNum);
                // пропускаем неперенесённый оператор до ';' и даём шанс
                // дальнейшим операторам той же стpоки
                bool resumed = false;
                // The search for ';' starts at the column where the failure left _pos, so a ';'
                // inside the failed part before that point is not used.
                for (int i = _pos - 1; i < _lineChars.Length; i++)
                {
                    if (_lineChars[i] == ';')
                    {
                        _pos = i + 1;
                        for (int j = 0; j <= i; j++) _lineChars[j] = ' ';
                        _source = new string(_lineChars);
                        if (IsEmptyS(_source)) return;
                        // Statements after the first on a line run with readOnly true.
                        // SimpleLineProc then emits nothing for a plain text fragment unless it
                        // carries a file redirection.
                        readOnly = true;
                        GetSource();
                        npass++;
                        resumed = true;
                        break;
                    }
                }
                if (!resumed) return;
                continue;
            }

            // The statement must have stopped exactly on a ';', with _lineChars[_pos - 1] being
            // that character; otherwise the line is done.
            if (_pos > _lineChars.Length || _pos < 1 || _lineChars[_pos - 1] != ';') break;

            // обработанная часть стpоки до ';' заменяется пробелами
            for (int i = 0; i < _pos; i++) _lineChars[i] = ' ';
            _source = new string(_lineChars);
            if (IsEmptyS(_source)) return;

            readOnly = true;
            GetSource();
            npass++;
        }
    }

    /// <summary>
    /// Первые четыpе непробельных символа стpоки исходника.
    /// </summary>
    private void ComputeCh14(out char ch1, out char ch2, out char ch3, out char ch4)
    {
        // An unfilled slot stays a space. No collected char can be a space because blanks are
        // skipped, so an unfilled slot never matches a letter, '=' or any statement lead. These are
        // the first four non-blank chars, not words: for "A1 = 5", ch2 is '1' and ch3 is '='.
        ch1 = ch2 = ch3 = ch4 = ' ';
        // Only ' ' counts as blank here; any other character, a tab included, fills a slot.
        int charNo = 0;
        foreach (char c in _source)
        {
            if (c == ' ') continue;
            charNo++;
            if (charNo == 1) ch1 = c;
            else if (charNo == 2) ch2 = c;
            else if (charNo == 3) ch3 = c;
            else if (charNo == 4) { ch4 = c; break; }
        }
    }

    /// <summary>Ключевое слово в текущей позиции (без учёта регистра).</summary>
    private bool IsKeyword(string s)
    {
        // Compares case-insensitively at 1-based _pos and fails if the line is too short. With
        // _pos 1, "GOTO" needs at least 4 characters in _source.
        if (_source.Length < _pos + s.Length - 1) return false;
        for (int i = 0; i < s.Length; i++)
            if (MilezoAscii.UpCase(_source[_pos + i - 1]) != MilezoAscii.UpCase(s[i])) return false;
        return true;
    }

    /// <summary>
    /// Because processed statements were blanked, the first word here is the current statement's
    /// keyword, used only in error text.
    /// </summary>
    private string FirstWord()
    {
        int start = 0;
        while (start < _source.Length && _source[start] == ' ') start++;
        int end = start;
        while (end < _source.Length && _source[end] != ' ') end++;
        return _source[start..end];
    }

    /// <summary>
    /// Присваивание переменной; частые шаблоны сворачиваются в одну команду.
    /// </summary>
    private void MoveStm()
    {
        // Commands from this statement start at this index; the peephole step below inspects and
        // may replace exactly this range.
        int start = _prog.Count;          // вывод байт-кода
        char c1 = _source[_pos - 1], c2 = _pos >= _source.Length ? '?' : _source[_pos];
        c1 = MilezoAscii.UpCase(c1);
        c2 = MilezoAscii.UpCase(c2);
        // A '$' target has no second character. The store node later encodes it as C1 'A', C2 '@'.
        if (c1 == '$') c2 = ' ';
        else
        {
            // A second character that is not a letter or digit becomes '?' and is not consumed, so
            // "A =" names A? and "A1=" names A1.
            if (c2 is not (>= 'A' and <= 'Z' or >= '0' and <= '9')) c2 = '?';
            if (c2 != '?') _pos++;
        }
        NextCh();
        NextCh();
        Expression();

        Append(new CmdNode { Cmd = 's', C1 = c1 == '$' ? 'A' : c1, C2 = c1 == '$' ? '@' : c2 });
        _vCh1 = c1;
        _vCh2 = c2;
        // Every command this assignment produced, the store included, used for whole-sequence
        // pattern matching.
        var seg = _prog.GetRange(start, _prog.Count - start);
        CmdNode? single = null;
        // Matches only when the statement compiled to exactly the codes v, r, +, s and the first
        // node names the same variable as the store. The four nodes become one node 130 that
        // carries that variable and the number in seg[1].Rdb.
        if (MatchOpt(seg, "vr+s") && SameVar(seg[0].C1, seg[0].C2, seg[3].C1, seg[3].C2))
            single = new CmdNode
            {
                Cmd = (char)130, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2,
                Double1 = seg[1].Rdb
            };
        else if (MatchOpt(seg, "vr-s") && SameVar(seg[0].C1, seg[0].C2, seg[3].C1, seg[3].C2))
            single = new CmdNode
            {
                Cmd = (char)131, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2,
                Double1 = seg[1].Rdb
            };
        else if (MatchOpt(seg, "vs"))
            single = new CmdNode
            {
                Cmd = (char)132,
                Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2,
                Varia2C1 = seg[1].C1, Varia2C2 = seg[1].C2
            };
        else if (MatchOpt(seg, "rs"))
            single = new CmdNode
            {
                Cmd = (char)133, Varia1C1 = seg[1].C1, Varia1C2 = seg[1].C2, Double1 = seg[0].Rdb
            };
        else if (MatchOpt(seg, "Ls"))
            single = new CmdNode
            {
                Cmd = (char)137, Varia1C1 = seg[1].C1, Varia1C2 = seg[1].C2, String1 = seg[0].Ps
            };
        // The combined node takes the current line and position, then replaces the whole range so
        // no partial sequence remains.
        if (single is not null)
        {
            single.SrcLine = _lineNum;
            single.SrcPos = _pos;
            _prog.RemoveRange(start, seg.Count);
            _prog.Add(single);
        }
    }

    private static bool SameVar(char c1, char c2, char d1, char d2)
        => c1 == d1 && c2 == d2;

    /// <summary>
    /// Matches only when the list length equals the pattern length and each Cmd equals its pattern
    /// character; any extra node defeats the match.
    /// </summary>
    private static bool MatchOpt(List<CmdNode> seg, string pattern)
    {
        if (seg.Count != pattern.Length) return false;
        for (int i = 0; i < pattern.Length; i++)
            if (seg[i].Cmd != pattern[i]) return false;
        return true;
    }

    /// <summary>
    /// Метка, GOTO или CALL с необязательным списком параметров.
    /// </summary>
    private void LabelProc(char kind)
    {
        // For ':' labels and GOTO, the node is added first and its name filled in at the end. A
        // CALL node is appended only after its argument commands, so the arguments come first.
        int iLab = -1;
        string lab = "";

        if (kind == ':' || kind == 'g')
        {
            Append(new CmdNode { Cmd = kind });
            iLab = _prog.Count - 1;
        }
        if (kind == 'c' || kind == 'g')
        {
            GetCh();
            GetCh();
            GetCh();            // остаток ключевого слова
        }
        NextCh();
        bool stop = false, hasParams = false;
        // The name runs until end of line, a space, ',' or ']'. A ';' ends the statement. A '('
        // starts parameters, except in a GOTO, where it is kept as part of the name.
        while (!(_ch is '\r' or ' ' or ',' or ']'))
        {
            if (_ch == ';') { stop = true; break; }
            if (_ch == '(' && kind != 'g') { hasParams = true; break; }
            lab += _ch;
            GetCh();
        }
        // After blanks, a '(' still opens a parameter list, and this second test does not look at
        // kind.
        if (!stop && !hasParams)
        {
            NextCh();
            hasParams = _ch == '(';
        }
        if (hasParams)
        {
            // A doubled "((" is accepted. The extra '(' is skipped here, and a matching extra ')'
            // is consumed at the end.
            bool doubled = _ch == '(' && _pos < _lineChars.Length && _lineChars[_pos] == '(';
            if (doubled) _pos++;
            int n = 0;
            do
            {
                NextCh();
                n++;
                if (n >= ParamsLimit) { CompilerError(" Слишком много паpаметpов"); return; }
                // CALL arguments are expressions, each followed by an 'm' node with its 1-based
                // index. Label and GOTO parameters are variable names that give 'M' nodes. "CALL
                // P(X+1, Y)" emits expr, m1, expr, m2, then 'c' with Ls "P".
                if (kind == 'c')
                {
                    Expression();
                    if (Error != null) return;
                    Append(new CmdNode { Cmd = 'm', NFun = n });
                }
                else
                {
                    char c1 = MilezoAscii.UpCase(_source[_pos - 1]);
                    char c2 = _pos >= _source.Length ? '?' : MilezoAscii.UpCase(_source[_pos]);
                    if (c2 is not (>= 'A' and <= 'Z' or >= '0' and <= '9')) c2 = '?';
                    if (c2 != '?') _pos++;
                    Append(new CmdNode { Cmd = 'M', C1 = c1, C2 = c2, NFun = n });
                    NextCh();
                }
            } while (_ch == ',');
            if (_ch != ')') { CompilerError(CloseParenExpected); return; }
            NextCh();
            if (doubled && _ch == ')') NextCh();
        }
        if (iLab >= 0)
        {
            _prog[iLab].Ls = lab;
            return;
        }
        Append(new CmdNode { Cmd = kind, Ls = lab });
    }

    /// <summary>
    /// Lowers "FOR v = a TO|DOWNTO b". The start assignment goes through MoveStm, and then the word
    /// after it chooses the direction.
    /// </summary>
    private void ForStm()
    {
        NextCh();
        NextCh();
        NextCh();
        MoveStm();
        if (Error != null) return;
        string word = GetLexem();
        int dir;
        if (RupCompare.EqStrRup(word, "TO")) dir = 1;
        else if (RupCompare.EqStrRup(word, "DOWNTO")) dir = 2;
        else { CompilerError("Должно идти TO или DOWNTO"); return; }
        NextCh();
        // The level is the number of FORs already open. The counter for that depth is raised, so
        // the first top-level FOR (offset 0) gets id SpecF(1) = "B" and labels "fB 1" and "rB 1".
        // A FOR nested inside it gets "fB 2", and the next top-level FOR gets "fC 1".
        int level = _forN.Count;
        if (_forNCounters.Count == level) _forNCounters.Add(0);
        _forNCounters[level]++;
        string id = SpecF(_forNCounters[level] + _firstOffset);
        string depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        // The f label sits after the start assignment and before the limit expression. EndForStm's
        // closing node names this label, while the head node below names the r label that
        // EndForStm places after the loop.
        Append(new CmdNode { Cmd = ':', Ls = "f" + id + " " + depth });
        Expression();
        if (Error != null) return;
        _forN.Add(dir);
        _forVarC1.Add(_vCh1);
        _forVarC2.Add(_vCh2);
        // The opcode is 151 for TO and 152 for DOWNTO. NFun repeats the direction.
        Append(new CmdNode
        {
            Cmd = (char)(150 + dir), Varia1C1 = _vCh1, Varia1C2 = _vCh2,
            Ls = "r" + id + " " + depth, NFun = dir
        });
        // If the line goes on, the character just before the current one becomes ';'. A body
        // written on the same line, as in "FOR I=1 TO 9 A=A+I", is then compiled as the next
        // statement.
        if (_pos < _lineChars.Length)
        {
            _pos--;
            _lineChars[_pos - 1] = ';';
        }
    }

    /// <summary>
    /// Closes the innermost FOR. The id is that level's current counter, which matches the FOR
    /// being closed, because no other FOR at this depth can open before it closes.
    /// </summary>
    private void EndForStm()
    {
        if (_forN.Count == 0) { CompilerError(" Еще не было FOR"); return; }
        int level = _forN.Count - 1;
        int dir = _forN[level];
        _forN.RemoveAt(level);
        string id = SpecF(_forNCounters[level] + _firstOffset);
        string depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        // 141 closes a TO loop and 142 a DOWNTO loop. Both carry the loop variable saved by ForStm
        // and name the f label at the loop head.
        Append(new CmdNode
        {
            Cmd = dir == 1 ? '\u008D' : '\u008E',
            Varia1C1 = _forVarC1[level], Varia1C2 = _forVarC2[level],
            Ls = "f" + id + " " + depth
        });
        Append(new CmdNode { Cmd = ':', Ls = "r" + id + " " + depth });
        _forVarC1.RemoveAt(level);
        _forVarC2.RemoveAt(level);
    }

    /// <summary>
    /// Lowers WHILE as: label w, the condition, a 0x9A node naming label h, the body, then
    /// EndWhileStm's 'g' to w and label h. The counters and label ids work as for FOR, with
    /// prefixes w and h.
    /// </summary>
    private void WhileStm()
    {
        for (int i = 0; i < 5; i++) NextCh();
        int level = _whileN.Count;
        if (_whileNCounters.Count == level) _whileNCounters.Add(0);
        _whileNCounters[level]++;
        string id = SpecF(_whileNCounters[level] + _firstOffset);
        string depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = ':', Ls = "w" + id + " " + depth });
        Expression();
        if (Error != null) return;
        // Same trick as in ForStm and IfStm: a ';' written before the current character lets the
        // loop body follow on the same line.
        if (_pos < _lineChars.Length)
        {
            _pos--;
            _lineChars[_pos - 1] = ';';
        }
        Append(new CmdNode { Cmd = '\u009A', Ls = "h" + id + " " + depth });
        _whileN.Add(1);
    }

    private void EndWhileStm()
    {
        // Pops the innermost WHILE and reuses that depth's current counter, so both labels match
        // the ones WhileStm built.
        if (_whileN.Count == 0) { CompilerError(" Еще не было WHILE"); return; }
        int level = _whileN.Count - 1;
        _whileN.RemoveAt(level);
        string id = SpecF(_whileNCounters[level] + _firstOffset);
        string depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "w" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "h" + id + " " + depth });
    }

    /// <summary>Цикл по субсчетам счета: #счет.</summary>
    private void LoopStm()
    {
        // Reads the account code after '#' up to end of line, a space, ',' or ']'. An empty code,
        // or one starting with '*', is not checked against the tree.
        NextCh();
        string acc = "";
        while (!(_ch is '\r' or ' ' or ',' or ']'))
        {
            acc += _ch;
            GetCh();
        }
        if (acc != "" && !acc.StartsWith('*'))
        {
            // With no account tree, Find is not called and any named account is reported as
            // absent.
            AccountNode? node = Accounts?.Find(acc);
            if (node == null)
            {
                CompilerError(" Упомянутый в цикле счет " + acc + " отсутствует");
                // Moves the reported error column back to where the account code starts.
                ErrorPos -= acc.Length;
                return;
            }
            // A valid account must hang directly under the tree root. The null-forgiving operator
            // holds because a found node means Accounts was set.
            if (!ReferenceEquals(node.Parent, Accounts!.Root))
            {
                CompilerError(" В цикле упомянут не счет, а субсчет " + acc);
                ErrorPos -= acc.Length;
                return;
            }
            if (node.Children.Count == 0)
            {
                CompilerError(" Упомянутый в цикле счет " + acc + " не имеет субсчетов");
                ErrorPos -= acc.Length;
                return;
            }
        }
        NextCh();
        // An 'S' right after the account marks the sorted loop variant, which is rejected.
        if (MilezoAscii.UpCase(_ch) == 'S') { CompilerError(NotPorted("#-цикл с sort")); return; }
        Append(new CmdNode { Cmd = '#', Ls = acc });
    }

    /// <summary>
    /// Collects raw characters up to end of line, a space or ';', without changing case. Callers
    /// uppercase the result themselves when needed.
    /// </summary>
    private string GetLexem()
    {
        string lexem = "";
        while (!(_ch is '\r' or ' ' or ';'))
        {
            lexem += _ch;
            GetCh();
        }
        return lexem;
    }

    /// <summary>
    /// Reads letters only, uppercased, and stops at the first non-letter, so "TO" and "FILE" can be
    /// matched exactly.
    /// </summary>
    private string GetWordLexem()
    {
        string word = "";
        while (IsLetter(_ch))
        {
            word += MilezoAscii.UpCase(_ch);
            GetCh();
        }
        return word;
    }

    /// <summary>PRINTSTR s [TO FILE f | > FILE f | >> FILE f].</summary>
    private void BasicPrintStm()
    {
        // Plain PRINTSTR gives 'Ä'. The redirect forms are read only after TO: "TO FILE f" and "TO
        // >> FILE f" give 'Æ', while "TO > FILE f" gives 'Å'. The file expression is compiled
        // after the text expression.
        _pos += 8;                        // после "PRINTSTR"
        NextCh();
        Expression();
        if (Error != null) return;
        if (MilezoAscii.UpCase(_ch) == 'T')
        {
            if (GetWordLexem() != "TO") { CompilerError("После PRINTSTR s может следовать только ТО"); return; }
            GetNonBlank();
            char cmd = 'Æ';
            if (_ch == '>')
            {
                GetCh();
                if (_ch == '>')
                {
                    NextCh();
                }
                else
                {
                    NextCh();
                    cmd = 'Å';
                }
            }
            if (MilezoAscii.UpCase(_ch) != 'F') { CompilerError("После TO или > или >> должно следовать FILE"); return; }
            if (GetWordLexem() != "FILE") { CompilerError("После TO или > или >> должно следовать FILE"); return; }
            GetNonBlank();
            Expression();
            if (Error != null) return;
            Append(new CmdNode { Cmd = cmd });
            return;
        }
        Append(new CmdNode { Cmd = 'Ä' });
    }

    /// <summary>Ввод значения переменной: ?v.</summary>
    private void QuestionStm()
    {
        // After '?', one letter is required and a second letter or digit is optional. A '$' name
        // is kept as written, with its next character unchecked.
        NextCh();
        char c1 = _source[_pos - 1];
        char c2 = _pos >= _source.Length ? '?' : _source[_pos];
        if (c1 != '$')
        {
            c1 = MilezoAscii.UpCase(c1);
            c2 = MilezoAscii.UpCase(c2);
            if (c1 < 'A' || c1 > 'Z') { CompilerError(" Должно идти имя пеpеменной"); return; }
            if (c2 is not (>= 'A' and <= 'Z' or >= '0' and <= '9')) c2 = '?';
            if (c2 != '?') _pos++;
        }
        NextCh();
        // Whatever follows the name on the line is stored verbatim in Ps. An empty string is
        // stored when the position is past the end.
        string rest = _pos <= _source.Length ? _source[(_pos - 1)..] : "";
        Append(new CmdNode { Cmd = '?', C1 = c1, C2 = c2, Ps = rest });
    }

    /// <summary>Номер метки буквами A..Z (основание 26).</summary>
    private static string SpecF(long t)
    {
        // Base 26 with 'A' as zero and no padding: 0 gives "A", 1 gives "B", 25 gives "Z", and 26
        // gives SpecF(1)+SpecF(0) = "BA". Negative values get a '-' prefix.
        if (t < 0) return "-" + SpecF(-t);
        if (t >= 26) return SpecF(t / 26) + SpecF(t % 26);
        return ((char)('A' + t)).ToString();
    }

    /// <summary>
    /// Opens an IF by pushing branch 1 and raising that depth's counter. Labels are named
    /// "e&lt;id&gt; &lt;depth&gt; &lt;branch&gt;" for the end of each branch and "d&lt;id&gt;
    /// &lt;depth&gt;" for the end of the whole IF. The first top-level IF with offset 0 uses "eB 1
    /// 1".
    /// </summary>
    private void IfStm()
    {
        if (_ifElseIf.Count >= IfStackLimit) { CompilerError(IfStackOverflow); return; }
        int level = _ifElseIf.Count;
        if (_ifN.Count == level) _ifN.Add(0);
        _ifN[level]++;
        _ifElseIf.Add(1);
        string id = SpecF(_ifN[level] + _firstOffset);
        string depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        NextCh();
        NextCh();
        Expression();
        if (Error != null) return;
        if (_pos < _lineChars.Length)
        {
            _pos--;
            _lineChars[_pos - 1] = ';';
        }
        // This node, appended after the condition's commands, names the label that ElseIfStm,
        // ElseStm or EndIfStm places at the end of branch 1.
        Append(new CmdNode { Cmd = '\u009A', Ls = "e" + id + " " + depth + " 1" });
    }

    /// <summary>
    /// For branch k, this emits a 'g' to the d label, places the end label of branch k, compiles
    /// the new condition, and emits a 0x9A node naming branch k+1's end label. After IF and one
    /// ELSEIF, the nodes are g "dB 1", label "eB 1 1", the condition, then 0x9A "eB 1 2".
    /// </summary>
    private void ElseIfStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        // The current counter at this depth is the id of the innermost open IF, and the depth
        // string equals the one IfStm used for it.
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[^1];
        if (branch == -1) { CompilerError(ElseAfterElse); return; }
        string id = SpecF(counter + _firstOffset);
        string depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "d" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch });
        _ifElseIf[^1] = branch + 1;
        NextCh();
        Expression();
        if (Error != null) return;
        if (_pos < _lineChars.Length)
        {
            _pos--;
            _lineChars[_pos - 1] = ';';
        }
        Append(new CmdNode { Cmd = '\u009A', Ls = "e" + id + " " + depth + " " + (branch + 1) });
    }

    /// <summary>
    /// Ends the current branch like ELSEIF but opens no new condition. Setting -1 tells later code
    /// that the branch end label is already placed and forbids a second ELSE.
    /// </summary>
    private void ElseStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[^1];
        if (branch == -1) { CompilerError(ElseAfterElse); return; }
        string id = SpecF(counter + _firstOffset);
        string depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "d" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch });
        _ifElseIf[^1] = -1;
    }

    /// <summary>
    /// Without ELSE, the last branch's end label is placed here. The d label is placed only when a
    /// branch beyond the first exists, which is exactly when ELSEIF or ELSE emitted a 'g' to it. A
    /// lone IF therefore gets just "eB 1 1".
    /// </summary>
    private void EndIfStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[^1];
        string id = SpecF(counter + _firstOffset);
        string depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        if (branch != -1)
            Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch });
        _ifElseIf.RemoveAt(_ifElseIf.Count - 1);
        if (branch != 1)
            Append(new CmdNode { Cmd = ':', Ls = "d" + id + " " + depth });
    }

    /// <summary>
    /// Строка печати: текст, поля ^…^ и переадресация в файл.
    /// </summary>
    private void SimpleLineProc(bool readOnly)
    {
        // The local copy is what redirection stripping and the trailing '\' edit change; _source
        // itself is left as is.
        string line = _source;
        bool redirected = IsItRedirection(ref line, out char fc1, out char fc2, out bool fileAppend);
        // A redirected line is wrapped in '\' nodes: the opening one carries the file variable and
        // NFun 1 for append, and the closing one has blank names.
        if (redirected)
            Append(new CmdNode { Cmd = '\\', C1 = fc1, C2 = fc2, NFun = fileAppend ? 1 : 0 });
        if (readOnly && !redirected) return;
        bool newLine = true;
        // A trailing backslash drops the final newline node, so the next print line continues on
        // the same output line.
        if (line.EndsWith('\\'))
        {
            newLine = false;
            line = line[..^1];
        }
        if (TrySimpleExtraCur(line)) return;
        int i = 0;
        int len = line.Length;
        // Splits the line into caret fields, '{' and '}' markers (sent as 'P' with C2 '-' or '+'),
        // and runs of literal text sent as 'p'. An empty line emits only the newline node.
        while (i < len)
        {
            if (line[i] == '^')
            {
                FormatProc(line, ref i);
            }
            else if (line[i] is '{' or '}')
            {
                Append(new CmdNode { Cmd = 'P', C1 = ' ', C2 = line[i] == '{' ? '-' : '+' });
                i++;
            }
            else
            {
                int start = i;
                while (i < len && line[i] is not ('^' or '{' or '}')) i++;
                Append(new CmdNode { Cmd = 'p', Ps = line[start..i] });
            }
            if (Error != null) return;
        }
        if (newLine) Append(new CmdNode { Cmd = 'p', Ps = "\n" });
        if (redirected) Append(new CmdNode { Cmd = '\\', C1 = ' ', C2 = ' ' });
    }

    /// <summary>
    /// Handles a line made only of blanks and carets, with at least one caret. It emits one 'P'
    /// node whose NFun is the width of the first caret run and whose M is that run's 1-based
    /// column. For "   ^^^^", width is 4 and M is 4; later runs do not change the node.
    /// </summary>
    private bool TrySimpleExtraCur(string s)
    {
        foreach (char c in s)
            if (c != ' ' && c != '^') return false;
        int first = s.IndexOf('^');
        if (first < 0) return false;
        string tail = s[first..];
        int width = tail.IndexOf(' ');
        if (width < 0) width = tail.Length;
        Append(new CmdNode { Cmd = 'P', C1 = '+', C2 = '+', NFun = width, M = first + 1 });
        return true;
    }

    /// <summary>Поле печати ^…^ с переменной и дробной частью.</summary>
    private void FormatProc(string s, ref int i)
    {
        // Starts at a '^' and advances i past the field. The width counts the leading carets, the
        // one- or two-character name, and any trailing fraction carets. For "^^AB^^" the call is
        // DoPrintVar('A','B', 6, 2, 7).
        char c1 = '\0';
        char c2 = '\0';
        int width = 0;
        int frac = 0;
        int len = s.Length;
        while (i < len)
        {
            if (s[i] == '^')
            {
                width++;
                i++;
                continue;
            }
            // Carets followed by a character that cannot start a name give an unnamed field of
            // that width. i stays on that character, so the caller prints it as text.
            if (!IsLetter(s[i]) && s[i] != '$')
            {
                DoPrintVar(' ', ' ', width, 0, 1);
                return;
            }
            c1 = MilezoAscii.UpCase(s[i]);
            i++;
            width++;
            c2 = i >= len ? '?' : MilezoAscii.UpCase(s[i]);
            // Here an invalid second character becomes ' ', not the '?' used for names elsewhere
            // in this class.
            if (c2 is not (>= 'A' and <= 'Z' or >= '0' and <= '9')) c2 = ' ';
            if (c2 != ' ')
            {
                i++;
                width++;
            }
            // With no caret right after the name there is no fraction: "^X " gives
            // DoPrintVar('X',' ', 2, 0, 3).
            if (i < len && s[i] == '^') break;
            DoPrintVar(c1, c2, width, 0, i + 1);
            return;
        }
        // A caret run that reaches the end of the line leaves the first loop with c1 and c2 still
        // '\0'.
        while (i < len && s[i] == '^')
        {
            frac++;
            i++;
        }
        DoPrintVar(c1, c2, width + frac, frac, i + 1);
    }

    private void DoPrintVar(char c1, char c2, int width, int frac, int srcPos)
    {
        // Adds the node directly with an explicit source column, the 1-based position after the
        // field, instead of the one Append would take from _pos.
        _prog.Add(new CmdNode
        {
            Cmd = 'P', C1 = c1, C2 = c2, NFun = width, M = frac,
            SrcLine = _lineNum, SrcPos = srcPos
        });
    }

    /// <summary>Переадресация печати в конце строки: "> FILE v" или ">> FILE v".</summary>
    private bool IsItRedirection(ref string s, out char fc1, out char fc2, out bool fileAppend)
    {
        // Only the last '>' on the line is examined. If the text after it is not "FILE v", the
        // line is not a redirection, even when an earlier '>' would fit. "Sum ^^^ >> FILE F1"
        // leaves "Sum ^^^ " with fc1 'F', fc2 '1' and fileAppend true.
        fc1 = ' ';
        fc2 = ' ';
        fileAppend = false;
        for (int i = s.Length - 1; i >= 0; i--)
        {
            if (s[i] != '>') continue;
            if (!IsItFileName(s[(i + 1)..], out fc1, out fc2)) return false;
            if (i > 0 && s[i - 1] == '>')
            {
                fileAppend = true;
                s = s[..(i - 1)];
            }
            else
            {
                s = s[..i];
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// After trimming, the text must be "FILE " in any case, then only blanks, then a variable. A
    /// text longer than 6 characters must end in a letter plus a letter or digit, and a text of
    /// exactly 6 ends in one letter with fc2 '?'. "FILE  AB" passes; "FILE XYZ" fails because 'X'
    /// is not a blank.
    /// </summary>
    private static bool IsItFileName(string s, out char fc1, out char fc2)
    {
        fc1 = ' ';
        fc2 = ' ';
        s = StripFun(s);
        if (s.Length < 6) return false;
        if (MilezoAscii.UpCase(s[0]) != 'F' || MilezoAscii.UpCase(s[1]) != 'I' ||
            MilezoAscii.UpCase(s[2]) != 'L' || MilezoAscii.UpCase(s[3]) != 'E' ||
            MilezoAscii.UpCase(s[4]) != ' ')
            return false;
        int end;
        if (s.Length > 6)
        {
            fc2 = MilezoAscii.UpCase(s[^1]);
            fc1 = MilezoAscii.UpCase(s[^2]);
            if (!IsLetter(fc1) || !(IsLetter(fc2) || fc2 is >= '0' and <= '9')) return false;
            end = s.Length - 2;
        }
        else
        {
            fc2 = '?';
            fc1 = MilezoAscii.UpCase(s[^1]);
            if (!IsLetter(fc1)) return false;
            end = s.Length - 1;
        }
        for (int i = 5; i < end; i++)
            if (s[i] != ' ') return false;
        return true;
    }

    /// <summary>
    /// Trims spaces at both ends. An empty or all-blank input returns a single space rather than an
    /// empty string.
    /// </summary>
    private static string StripFun(string s)
    {
        int end = 0;
        for (int i = s.Length - 1; i >= 0; i--)
        {
            if (s[i] != ' ') { end = i + 1; break; }
        }
        s = end == 0 ? " " : s[..end];
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != ' ') { start = i; break; }
        }
        return s[start..];
    }

    /// <summary>
    /// An empty string also counts as empty.
    /// </summary>
    private static bool IsEmptyS(string s)
    {
        foreach (char c in s)
            if (c != ' ') return false;
        return true;
    }

    private void Append(CmdNode node)
    {
        node.SrcLine = _lineNum;
        // A preset SrcPos is kept, so callers can attach a more exact column.
        if (node.SrcPos == 0) node.SrcPos = _pos;
        node.SrcFile = (byte)_srcFile;
        _prog.Add(node);
    }

    /// <summary>FACT — запись факта по прототипу.</summary>
    private void FactStm()
    {
        // The four NextCh calls step over "FACT". ProtoBegin matches the rest of the line against
        // the prototypes and returns a prototype number, with 0 meaning no match, plus the count
        // of characters to consume.
        for (int i = 0; i < 4; i++) NextCh();
        if (_ch == '\r') { CompilerError("Должно идти выpажение"); return; }
        if (FactsProto == null) { CompilerError(NotPorted("fact без PROTO.RPT")); return; }
        int proto = FactsProto.ProtoBegin(_pos <= _source.Length ? _source[(_pos - 1)..] : "", out int skip);
        if (proto == 0) { CompilerError("Несоответствие факта пpототипу"); return; }
        // The prototype string goes on first and counts as item 1; each value expression raises n.
        // A prototype with two values gives n = 3 before the final push.
        PushLiteral(FactsProto.ProtoString(proto));
        for (int i = 0; i < skip; i++) GetCh();
        GetNonBlank();
        int n = 1;
        while (true)
        {
            Expression();
            if (Error != null) return;
            n++;
            string rest = _ch == '\r' || _pos > _source.Length ? "" : _source[(_pos - 1)..];
            if (rest == "") break;
            // ProtoContinue checks the remaining text against item n of the prototype. A skip of 0
            // means the fact is complete.
            if (!FactsProto.ProtoContinue(rest, proto, n, out skip))
            {
                CompilerError("Несоответствие факта пpототипу");
                return;
            }
            if (skip == 0) break;
            for (int i = 0; i < skip; i++) GetCh();
            GetNonBlank();
        }
        PushReal(n);
        Append(new CmdNode { Cmd = 'F' });
    }

    /// <summary>SEARCH/TOTAL/NEWS/ERASE/NERASE — операции над фактами.</summary>
    private void SearchTotalStm(char kind)
    {
        // The number of NextCh steps is the keyword length: SEARCH 6, TOTAL 5, NEWS 4, ERASE 5,
        // and NERASE 6 through the default arm.
        int skipCount = kind switch
        {
            'S' => 6,
            'T' => 5,
            'N' => 4,
            'e' => 5,
            _ => 6
        };
        for (int i = 0; i < skipCount; i++) NextCh();
        if (_ch == '\r') { CompilerError("Должно идти описание искомого"); return; }
        // The brace form needs no prototype: each "{a, b}" compiles two expressions. The pair
        // count and the marker value 333 are then pushed before the command, so "{X,1}{Y,2}"
        // pushes 2 and 333.
        if (_ch == '{')
        {
            int pairs = 0;
            do
            {
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != '}') { CompilerError("Должна идти \"}\""); return; }
                NextCh();
                pairs++;
            } while (_ch == '{');
            PushReal(pairs);
            PushReal(333d);
            Append(new CmdNode { Cmd = kind });
            return;
        }
        if (FactsProto == null) { CompilerError(NotPorted("search/total без PROTO.RPT")); return; }
        bool free = false;
        int proto = 0;
        int n;
        int skip;
        // A leading '?' starts a free list with no prototype: items are separated only by commas,
        // and n starts at 0.
        if (_ch == '?')
        {
            free = true;
            n = 0;
        }
        else
        {
            int found = FactsProto.ProtoBegin(_pos <= _source.Length ? _source[(_pos - 1)..] : "", out skip);
            if (found == 0) { CompilerError("Несоответствие опеpатоpа пpототипу"); return; }
            proto = found;
            string protoString = FactsProto.ProtoString(proto);
            for (int i = 0; i < skip; i++) GetCh();
            GetNonBlank();
            if (_ch == '{')
            {
                // With a prototype followed by braces, the prototype itself counts as the first
                // pair, pushed as 1 and its string. pairs starts at 1 and ends at 1 plus the
                // number of brace pairs.
                int pairs = 1;
                PushReal(1d);
                PushLiteral(protoString);
                do
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != '}') { CompilerError("Должна идти \"}\""); return; }
                    NextCh();
                    pairs++;
                } while (_ch == '{');
                PushReal(pairs);
                PushReal(333d);
                Append(new CmdNode { Cmd = kind });
                return;
            }
            // Otherwise each item is a value followed by a flag, and the prototype forms item 1
            // with flag 1.
            PushLiteral(protoString);
            PushReal(1d);
            n = 1;
        }
        while (true)
        {
            // "?v" emits a 0x8C node naming the variable, with flag 0, and "??" pushes the literal
            // "??" with flag 2.
            if (_ch == '?')
            {
                NextCh();
                if (IsLetter(_ch) || _ch == '$')
                {
                    char v1 = MilezoAscii.UpCase(_ch);
                    GetCh();
                    char v2 = '?';
                    if (!(_ch is '\r' or ' ' or ','))
                    {
                        if (!IsLetter(_ch) && _ch is not (>= '0' and <= '9'))
                        {
                            CompilerError("должно идти имя пеpеменной");
                            return;
                        }
                        v2 = MilezoAscii.UpCase(_ch);
                    }
                    Append(new CmdNode { Cmd = '\u008C', C1 = v1, C2 = v2 });
                    PushReal(0d);
                    n++;
                }
                else if (_ch == '?')
                {
                    PushLiteral("??");
                    PushReal(2d);
                    n++;
                }
                else
                {
                    CompilerError("должно идти имя пеpеменной или \"?\"");
                    return;
                }
                // Steps past the last character of the item unless it already ended on a comma.
                if (_ch != ',') NextCh();
                if (!free)
                {
                    string rest = _ch == '\r' || _pos > _source.Length ? "" : _source[(_pos - 1)..];
                    if (rest == "") break;
                    if (FactsProto.ProtoContinue(rest, proto, n, out skip))
                    {
                        if (skip == 0) break;
                        for (int i = 0; i < skip; i++) GetCh();
                        GetNonBlank();
                        continue;
                    }
                    CompilerError($"Несоответствие опеpатоpа пpототипу [DBG n={n} t={rest} pos={_pos}]");
                    return;
                }
                if (_ch != ',') break;
                NextCh();
            }
            else
            {
                // A value prefixed with a backtick gets flag 3 instead of 1.
                bool quoted = false;
                if (_ch == '`')
                {
                    quoted = true;
                    NextCh();
                }
                Expression();
                if (Error != null) return;
                PushReal(quoted ? 3 : 1);
                n++;
                if (!free)
                {
                    string rest = _ch == '\r' || _pos > _source.Length ? "" : _source[(_pos - 1)..];
                    if (rest == "") break;
                    if (FactsProto.ProtoContinue(rest, proto, n, out skip))
                    {
                        if (skip == 0) break;
                        for (int i = 0; i < skip; i++) GetCh();
                        GetNonBlank();
                        continue;
                    }
                    CompilerError("Несоответствие факта пpототипу");
                    return;
                }
                if (_ch != ',') break;
                NextCh();
            }
        }
        // n counts the value-flag pairs, the prototype pair included, and is pushed last before
        // the command code.
        PushReal(n);
        Append(new CmdNode { Cmd = kind });
    }

    /// <summary>REWIND FACTS [RANGE a, b] | REWIND BUFFER.</summary>
    private void RewindStm()
    {
        // The six NextCh calls step over "REWIND". The following words are compared in upper case.
        for (int i = 0; i < 6; i++) NextCh();
        string what = GetLexem();
        what = new string(what.Select(MilezoAscii.UpCase).ToArray());
        if (what == "FACTS")
        {
            NextCh();
            string range = GetLexem();
            range = new string(range.Select(MilezoAscii.UpCase).ToArray());
            // "FACTS RANGE a, b" compiles both bounds and then emits 'G'. Plain "FACTS" emits 'R',
            // and any other word after FACTS is an error.
            if (range == "RANGE")
            {
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                NextCh();
                Expression();
                if (Error != null) return;
                Append(new CmdNode { Cmd = 'G' });
                return;
            }
            if (range == "")
            {
                Append(new CmdNode { Cmd = 'R' });
                return;
            }
            CompilerError("Должен идти RANGE или конец стpоки");
            return;
        }
        if (what == "BUFFER")
        {
            Append(new CmdNode { Cmd = 'B' });
            return;
        }
        CompilerError("Должно идти FACTS или BUFFER");
    }
}
