/*
 * Compiles form source text into a flat list of CmdNode commands in _prog, returned inside a
 * FormProgram with the error position and dependency flags. Each line goes to CompileSource, which
 * picks a statement handler from the first characters or a keyword at the cursor; lines matching
 * no statement become print commands. A ';' left under the cursor splits a line: the processed
 * part is blanked and the rest compiled as a new statement, which lets IF, ELSE, FOR and WHILE
 * take a body on the same line. IF, FOR and WHILE become labels and jumps named from per-depth
 * counters, and these stacks persist across lines and files.
 */
using System.Globalization;
using Milezo.Core.Accounting;
using Milezo.Core.Box;
using Milezo.Core.Invoker;
using Milezo.Core.Journal;
using Milezo.Core.MovesFile;
using Milezo.Core.Reports;
using Milezo.Core.Signs;
using Milezo.Core.Trees;
using Milezo.Shared.Invoker;

namespace Milezo.Core.CompUnit;

public sealed class FormCompiler : ExprCompiler
{
    private const string IfStackOverflow = " Слишком глубоко вложенный IF";
    private const string NoIfSeen = " Еще не было IF";
    private const string ElseAfterElse = " Уже было ELSE для текущего IF";

    /// <summary>
    /// One entry per open IF: 1 right after IF, raised by each ELSEIF, -1 once ELSE is seen; its
    /// count is the current IF depth.
    /// </summary>
    private readonly List<int> _ifElseIf = new();
    /// <summary>
    /// Counts the IFs started at each depth and is never reset, so together with the depth it makes
    /// every IF's label names unique.
    /// </summary>
    private readonly List<int> _ifN = new();
    /// <summary>
    /// Writable copy of the current line: handlers write ';' into it and CompileSource blanks
    /// processed parts before recompiling the remainder.
    /// </summary>
    private char[] _lineChars = Array.Empty<char>();

    private const int IfStackLimit = 30;
    private const int ParamsLimit = 32;

    private int _srcFile;
    private bool _tolerant;
    /// <summary>
    /// Added to every label counter before it is turned into letters, so programs compiled with
    /// different offsets get different label names.
    /// </summary>
    private int _firstOffset;
    /// <summary>
    /// Set by '!' and cleared for each new line; a second '!' on the same line is an error.
    /// </summary>
    private bool _condOnThisLine;
    /// <summary>
    /// Name of the variable in the most recent assignment; FOR reads it to learn its loop variable.
    /// </summary>
    private char _vCh1;
    private char _vCh2;

    /// <summary>
    /// Line numbers of statements dropped in tolerant mode, one entry per dropped statement.
    /// </summary>
    public readonly List<int> SkippedLines = new();

    /// <summary>
    /// These stacks mirror _ifElseIf: _forN keeps each open FOR's direction (1 for TO, 2 for
    /// DOWNTO), the counter lists give label ids per depth, and _forVarC1/_forVarC2 keep each FOR's
    /// loop variable for ENDFOR.
    /// </summary>
    private readonly List<int> _forN = new();
    private readonly List<int> _whileN = new();
    private readonly List<int> _forNCounters = new();
    private readonly List<int> _whileNCounters = new();
    private readonly List<char> _forVarC1 = new();
    private readonly List<char> _forVarC2 = new();

    private static string NotPorted(string what) => " Не перенесён оператор: " + what;

    /// <summary>
    /// Number of statements dropped in tolerant mode.
    /// </summary>
    public int SkippedStatements { get; private set; }

    /// <summary>
    /// The single source part shares the same command list as Commands.
    /// </summary>
    public static FormProgram CompileFile(string path, AccountTree? accounts = null,
                                          bool tolerant = false, int firstOffset = 0,
                                          FactsStore? factsProto = null)
    {
        var c = new FormCompiler { Accounts = accounts, _tolerant = tolerant, _firstOffset = firstOffset,
                                   FactsProto = factsProto };
        c.CompileFileCore(path);
        return new FormProgram
        {
            Commands = c._prog,
            SourceParts = new List<FormSourcePart> { new() { Name = Path.GetFileName(path), Commands = c._prog } },
            Error = c.Error, ErrorLineNum = c.ErrorLineNum, ErrorPos = c.ErrorPos,
            DependMF = c.DependMF, DependML = c.DependML, DependDF = c.DependDF,
            DependDL = c.DependDL, DependCT = c.DependCT, DependUser = c.DependUser,
            DependGed = c.DependGed, DependSed = c.DependSed,
            SkippedStatements = c.SkippedStatements, SkippedLines = c.SkippedLines
        };
    }

    // Компиляция нескольких файлов формы в одну программу.
    public static FormProgram CompileFiles(IReadOnlyList<string> paths, AccountTree? accounts = null,
                                           bool tolerant = false, int firstOffset = 0,
                                           FactsStore? factsProto = null)
    {
        // One compiler serves every file, so label counters, the IF, FOR and WHILE stacks and the
        // '!' chain carry over between files; each part keeps a copy of its own slice of commands,
        // and compiling stops after the first file that fails.
        var c = new FormCompiler { Accounts = accounts, _tolerant = tolerant, _firstOffset = firstOffset,
                                   FactsProto = factsProto };
        var parts = new List<FormSourcePart>();
        foreach (var p in paths)
        {
            int start = c._prog.Count;
            c.CompileFileCore(p);
            parts.Add(new FormSourcePart { Name = Path.GetFileName(p), Commands = c._prog.GetRange(start, c._prog.Count - start) });
            if (c.Error != null) break;
        }
        return new FormProgram
        {
            Commands = c._prog, SourceParts = parts,
            Error = c.Error, ErrorLineNum = c.ErrorLineNum, ErrorPos = c.ErrorPos,
            DependMF = c.DependMF, DependML = c.DependML, DependDF = c.DependDF,
            DependDL = c.DependDL, DependCT = c.DependCT, DependUser = c.DependUser,
            DependGed = c.DependGed, DependSed = c.DependSed,
            SkippedStatements = c.SkippedStatements, SkippedLines = c.SkippedLines
        };
    }

    // Компилятор формы (MILEZO/MILEZO/compile.pas).
    private void CompileFileCore(string path)
    {
        // Any I/O or access failure is reported as a missing file and a decryption or format
        // failure by its own message; in both cases no line is compiled.
        List<string> lines;
        try
        {
            var raw = File.ReadAllBytes(path);
            if (EncryptedForms.IsEncrypted(raw)) raw = EncryptedForms.Decrypt(raw);
            lines = PasTextFile.ReadLines(raw);
        }
        catch (IOException) { CompilerError("Нет файла " + path); return; }
        catch (UnauthorizedAccessException) { CompilerError("Нет файла " + path); return; }
        catch (InvalidDataException ex) { CompilerError(ex.Message); return; }
        _srcFile = 2;                 // текст формы
        // Line numbers restart at 1 for every file.
        _lineNum = 0;
        ConstFlagClear();
        foreach (var line in lines)
        {
            _lineNum++;
            SetSourceLine(line);
            CompileSource(false, 1);
            // The first error stops the file; in tolerant mode CompileSource has already cleared
            // the errors it could recover from.
            if (Error != null) return;
        }
        // Only an unclosed IF is reported at the end of the file.
        if (_ifElseIf.Count != 0) CompilerError(" Тpебуется ENDIF чтобы завеpшить IF");
    }

    private void ConstFlagClear() { }

    /// <summary>
    /// Keeps _source and _lineChars in step and resets the per-line '!' flag before GetSource
    /// prepares the cursor.
    /// </summary>
    private void SetSourceLine(string line)
    {
        _lineChars = line.ToCharArray();
        _source = line;
        _condOnThisLine = false;
        GetSource();
    }

    /// <summary>
    /// '!' is allowed only outside IF, FOR and WHILE. Each '!' command is linked to the next one
    /// through NextIfIndex via _lastExcl, forming a chain through the program; a '!' with nothing
    /// after it emits no condition.
    /// </summary>
    private void ConditionStm()
    {                                        // S_CONDITION
        if (_ifElseIf.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи IF"); return; }
        if (_forN.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи FOR"); return; }
        if (_whileN.Count != 0) { CompilerError(" Диpектива \"!\" запpещена внутpи WHILE"); return; }
        _condOnThisLine = true;
        Append('!');
        if (_lastExcl >= 0) _prog[_lastExcl].NextIfIndex = _prog.Count - 1;
        _lastExcl = _prog.Count - 1;
        NextCh();
        if (_ch == '\r') return;                // нет выражения после "!"
        Expression();
        if (Error != null) return;
        Append('"');                             // BoolExpr
    }

    /// <summary>
    /// RENAMEFILE old TO new compiles both expressions and then one command; anything but TO after
    /// the first expression is an error.
    /// </summary>
    private void RenameFileStm()
    {                                       // S_RENAMEFILE
        _pos += 10;          // len('RENAMEFILE')
        NextCh();
        Expression();
        if (Error != null) return;
        if (MilezoAscii.UpCase(_ch) == 'T')
        {
            if (GetWordLexem() != "TO") { CompilerError("После RENAMEFILE s должно следовать TO"); return; }
            GetNonBlank();
            Expression();
            if (Error != null) return;
            Append('Ç');                       // FRENAMEFILE
        }
        else
        {
            CompilerError("После RENAMEFILE s должно следовать TO"); return;
        }
    }

    private void DeleteFileStm()
    {                                       // S_DELETEFILE
        _pos += 10;          // len('DELETEFILE')
        NextCh();
        Expression();
        if (Error != null) return;
        Append('È');                                 // FDELETEFILE
    }

    /// <summary>
    /// ERROR takes the rest of the line, cut to 255 characters, as message text and moves the
    /// cursor past the end so nothing else on the line compiles. The message sits between two 'E'
    /// commands with NFun 0 and 1. It is left out when the text starts with '*' or holds only
    /// spaces and at least one '^'. Otherwise it is built like a print line, where '{' and '}' also
    /// print a space, and it ends with a newline.
    /// </summary>
    private void ErrorStm()
    {                                           // S_ERROR
        int idx = _pos + 4;     // символ после 'ERROR' (0-based)
        string suffix = idx < _source.Length ? _source.Substring(idx) : "";
        if (suffix.Length > 255) suffix = suffix[..255];
        _pos = _source.Length + 1;       // хвост строки разбирается здесь же
        Append(new CmdNode { Cmd = 'E', NFun = 0 });

        bool allblank = suffix.Length > 0 && suffix[0] == '*';
        if (!allblank && !IsEmptyS(suffix))
        {
            allblank = true;
            foreach (char cc in suffix)
                if (cc != ' ' && cc != '^') { allblank = false; break; }
        }
        if (!allblank)
        {
            int i = 0; int n = suffix.Length;
            while (i < n)
            {
                if (suffix[i] == '^') FormatProc(suffix, ref i);
                else if (suffix[i] == '{' || suffix[i] == '}')
                {
                    Append(new CmdNode { Cmd = 'P', C1 = ' ', C2 = suffix[i] == '{' ? '-' : '+' });
                    Append(new CmdNode { Cmd = 'p', Ps = " " });
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < n && suffix[i] != '^' && suffix[i] != '{' && suffix[i] != '}') i++;
                    Append(new CmdNode { Cmd = 'p', Ps = suffix.Substring(start, i - start) });
                }
                if (Error != null) return;
            }
            Append(new CmdNode { Cmd = 'p', Ps = "\n" });
        }
        Append(new CmdNode { Cmd = 'E', NFun = 1 });
    }

    /// <summary>
    /// Skips the keyword, compiles one expression and emits the command, like LOADTXT and LOADBIN
    /// below.
    /// </summary>
    private void LoadDirStm()
    {                                          // S_LOADDIR
        _pos += 7;          // len('LOADDIR')
        NextCh();
        Expression();
        if (Error != null) return;
        Append('É');                          // FLOADDIR
    }

    private void LoadTxtStm()
    {                                          // S_LOADTXT
        _pos += 7;          // len('LOADTXT')
        NextCh();
        Expression();
        if (Error != null) return;
        Append('Ê');                          // FLOADTXT
    }

    private void LoadBinStm()
    {                                          // S_LOADBIN
        _pos += 7;          // len('LOADBIN')
        NextCh();
        Expression();
        if (Error != null) return;
        Append('Ë');                          // FLOADBIN
    }

    // Компилятор формы (MILEZO/MILEZO/compile.pas).
    private void CompileSource(bool readOnly, int npass)
    {
        while (true)
        {
            Error = null;
            // Marks where this statement's commands begin, so tolerant mode can remove exactly
            // those.
            int startpos = _prog.Count;
            // ch1 to ch4 come from the whole line, which is why processed parts are blanked before
            // a remainder is recompiled. A statement is an assignment when it starts with a letter
            // or '$' and its second or third nonblank character is '='. That test comes before the
            // keywords, and keywords match by prefix, so the earlier test wins where one word
            // begins another, as ELSE does for ELSEIF.
            ComputeCh14(out char ch1, out char ch2, out char ch3, out char ch4);
            if (ch1 == '!')
            {
                // '!' должно быть первым и единственным в строке.
                if (_condOnThisLine)
                {
                    CompilerError(" Диpектива \"!\" должна быть пеpвой и единственной в стpоке");
                    return;
                }
                ConditionStm();
            }
            else if (ch1 == '?') QuestionStm();
            else if (ExprCompiler.IsLetter(ch1) || ch1 == '$' ? (ch2 == '=' || ch3 == '=') : false) MoveStm();
            else if (ch1 == '#') LoopStm();
            else if (ch1 == ':') LabelProc(':');
            else if (ch1 == '[') { Expression(); Append('y'); }
            else if (IsKeyword("GOTO")) LabelProc('g');
            else if (IsKeyword("CALL")) LabelProc('c');
            else if (IsKeyword("STOP"))
            {
                // The cursor moves past STOP only when the line goes on beyond the word.
                if (_lineChars.Length > _pos + 4 - 1) _pos += 4;  // len('STOP')
                Append('x');
            }
            else if (IsKeyword("LOCAL"))
            {
                // LOCAL takes a comma list of names, each one letter plus an optional letter or
                // digit; a missing second character is stored as '?'.
                _pos += 5;       // len('LOCAL')
                NextCh();
                if (!ExprCompiler.IsLetter(_ch)) { CompilerError("Должен идти список пеpеменных"); return; }
                while (true)
                {
                    char c1 = MilezoAscii.UpCase(_source[_pos - 1]);
                    char c2 = _pos >= _source.Length ? '?' : MilezoAscii.UpCase(_source[_pos]);
                    if (!((c2 >= 'A' && c2 <= 'Z') || (c2 >= '0' && c2 <= '9'))) c2 = '?';
                    if (c2 != '?') _pos++;
                    Append(new CmdNode { Cmd = 'V', C1 = c1, C2 = c2 });
                    NextCh();
                    if (_ch != ',') break;
                    NextCh();
                }
            }
            else if (IsKeyword("RETURN"))
            {
                // RETURN(expr) compiles the value and emits 'd'; a bare RETURN restores the cursor
                // so the following text is not consumed and emits 'z'; both end with 'u'.
                if (_lineChars.Length > _pos + 6 - 1) _pos += 6;  // len('RETURN')
                int saveReturn = _pos;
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
                else { _pos = saveReturn; Append('z'); }
                Append('u');
            }
            else if (IsKeyword("IF")) IfStm();
            else if (IsKeyword("ELSE")) ElseDispatch();
            else if (IsKeyword("ENDIF")) { _pos += 5; EndIfStm(); }
            else if (IsKeyword("FOR") || IsKeyword("ENDFOR"))
            {
                // The closing words have their cursor moved here, while the FOR, WHILE and IF
                // handlers skip their own keyword.
                if (IsKeyword("ENDFOR")) { _pos += 6; EndForStm(); } else ForStm();
            }
            else if (IsKeyword("WHILE") || IsKeyword("ENDWHILE"))
            {
                if (IsKeyword("ENDWHILE")) { _pos += 8; EndWhileStm(); } else WhileStm();
            }
            else if (IsKeyword("ARRAY"))
            {               // S_ARRAY: список имён после слова
                // Each name is a single letter giving a ')' command with NFun 0; '%' gives its own
                // command instead.
                _pos += 5;       // len('ARRAY')
                NextCh();
                while (true)
                {
                    char c1 = MilezoAscii.UpCase(_ch);
                    if (!ExprCompiler.IsLetter(c1) && c1 != '%')
                    { CompilerError("Должна идти лат. буква (имя массива)"); return; }
                    if (c1 == '%') Append(new CmdNode { Cmd = '¾' });    // FARRAYSTDOUT
                    else Append(new CmdNode { Cmd = ')', C1 = c1, C2 = ' ', NFun = 0 });
                    NextCh();
                    if (_ch != ',') break;
                    NextCh();
                }
            }
            else if (IsKeyword("SORT"))
            {
                // SORT BUFFER expr emits 't'. SORT ARRAY a[,b] emits ')' with NFun 1 and the array
                // letters, where an absent second name is a space and two equal names are an
                // error.
                for (int i = 0; i < 4; i++) NextCh();
                string sortLex = GetLexem();
                sortLex = new string(sortLex.Select(MilezoAscii.UpCase).ToArray());
                if (sortLex == "BUFFER")
                {                       // S_SORTBUFFER
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    Append(new CmdNode { Cmd = 't' });                 // FSORTBUFF
                }
                else if (sortLex == "ARRAY")
                {                // S_SORTARRAY
                    NextCh();
                    char c1 = MilezoAscii.UpCase(_ch);
                    if (!ExprCompiler.IsLetter(c1)) { CompilerError("Должна идти лат. буква (имя массива)"); return; }
                    NextCh();
                    char c2 = ' ';
                    if (_ch == ',')
                    {
                        NextCh();
                        c2 = MilezoAscii.UpCase(_ch);
                        if (!ExprCompiler.IsLetter(c2)) { CompilerError("Должна идти лат. буква (имя массива)"); return; }
                        NextCh();
                    }
                    if (c1 == c2) { CompilerError(" Массивы совпадают"); return; }
                    Append(new CmdNode { Cmd = ')', C1 = c1, C2 = c2, NFun = 1 });
                }
                else { CompilerError("Должно идти BUFFER или ARRAY"); return; }
            }
            else if (IsKeyword("EVERYDAY") || IsKeyword("EVERYDEBET") || IsKeyword("EVERYOPERATION") || IsKeyword("PROLOG") || IsKeyword("EPILOG")) CompilerError(NotPorted("разделы EVERY*/PROLOG/EPILOG"));
            else if (IsKeyword("FACT")) FactStm();
            else if (IsKeyword("SEARCH")) SearchTotalStm('S');
            else if (IsKeyword("SELECT")) SearchTotalStm('K');
            else if (IsKeyword("TOTAL")) SearchTotalStm('T');
            else if (IsKeyword("NEWS")) SearchTotalStm('N');
            else if (IsKeyword("REWIND")) RewindStm();
            else if (IsKeyword("ERASE")) SearchTotalStm('e');
            else if (IsKeyword("NERASE")) SearchTotalStm('n');
            else if (IsKeyword("PRINTSTR")) BasicPrintStm();
            else if (IsKeyword("RENAMEFILE")) RenameFileStm();
            else if (IsKeyword("DELETEFILE")) DeleteFileStm();
            else if (IsKeyword("LOADDIR")) LoadDirStm();
            else if (IsKeyword("LOADTXT")) LoadTxtStm();
            else if (IsKeyword("LOADBIN")) LoadBinStm();
            else if (IsKeyword("ERROR")) ErrorStm();
            else if (IsKeyword("LSOLVE") || IsKeyword("INVERTM") || IsKeyword("LOCAL")
                || IsKeyword("DELETEOBSOLETE") || IsKeyword("MAKEPNG")) CompilerError(NotPorted("оператор " + FirstWord()));
            else
            {
                // A '*' in the first column marks a note: the listed markers become commands and
                // any other note emits nothing. Returning here skips the ';' split, so the whole
                // line belongs to the note.
                if (_source.Length > 0 && _source[0] == '*')
                {
                    // S_NOTE: спец-комментарии форм.
                    string t4 = _source.Length >= 4 ? _source.Substring(0, 4) : _source;
                    string t5 = _source.Length >= 5 ? _source.Substring(0, 5) : _source;
                    if (t4 == "*{{{") Append(new CmdNode { Cmd = '\u0080' });
                    else if (t4 == "*}}}") Append(new CmdNode { Cmd = '\u0081' });
                    else if (t4 == "*,on") Append(new CmdNode { Cmd = '¿' });
                    else if (t5 == "*,off") Append(new CmdNode { Cmd = 'À' });
                    else if (t4 == "*.on") Append(new CmdNode { Cmd = 'Á' });
                    else if (t5 == "*.off") Append(new CmdNode { Cmd = 'Â' });
                    else if (t5 == "*.,df") Append(new CmdNode { Cmd = 'Ã' });
                    return;
                }
                // Plain text takes the whole line, so a ';' inside printed text does not split it;
                // only an error falls through to the tolerant handling below.
                SimpleLineProc(readOnly);
                if (Error == null) return;
            }
            if (Error != null)
            {
                // Tolerant mode: roll back the failed statement, skip ahead to
                // (and consume) the next `;` and carry on from there.
                if (!_tolerant) return;
                _prog.RemoveRange(startpos, _prog.Count - startpos);
                Error = null;
                SkippedStatements++;
                SkippedLines.Add(_lineNum);
                bool resumed = false;
                // The search for ';' starts at the character before the cursor; everything up to
                // and including it is blanked, and a blank remainder ends the line. Example: if S1
                // in 'S1; S2' fails, its commands are removed, the line is recorded once, and S2
                // compiles with readOnly set.
                for (int iTol = _pos - 1; iTol < _lineChars.Length; iTol++)
                {
                    if (_lineChars[iTol] != ';') continue;
                    _pos = iTol + 1;
                    for (int c = 0; c <= iTol; c++) _lineChars[c] = ' ';   // consume through the `;`
                    _source = new string(_lineChars);
                    if (IsEmptyS(_source)) return;
                    readOnly = true;
                    GetSource();
                    npass += 1;
                    resumed = true;            // continue compiling after the next `;`
                    break;
                }
                if (!resumed) return;          // no more `;` — give up on this line
                continue;
            }
            // `;` counts as a statement separator: the parser may leave the cursor
            // on the ';'. If so, blank out the processed part and recompile the
            // remainder; multiple ';' statements all become commands.
            if (_pos > _lineChars.Length || _pos < 1 || _lineChars[_pos - 1] != ';') break;
            // Blanking instead of cutting keeps every column in place, so positions stored in
            // later commands still refer to the real line.
            for (int c = 0; c < _pos; c++) _lineChars[c] = ' ';
            _source = new string(_lineChars);
            if (IsEmptyS(_source)) return;
            readOnly = true;
            GetSource();
            npass++;
        }
    }

    /// <summary>Первые 4 непробельных символа строки.</summary>
    private void ComputeCh14(out char ch1, out char ch2, out char ch3, out char ch4)
    {
        // Only the space counts as blank; a line with fewer than four nonblank characters leaves
        // the rest as spaces.
        ch1 = ch2 = ch3 = ch4 = ' ';
        int n = 0;
        foreach (char c in _source)
        {
            if (c == ' ') continue;
            n++;
            if (n == 1) ch1 = c; else if (n == 2) ch2 = c; else if (n == 3) ch3 = c;
            else if (n == 4) { ch4 = c; return; }
        }
    }

    /// <summary>Начинается ли строка с ключевого слова (IS_WORD, компилятор формы).</summary>
    private bool IsKeyword(string s)
    {
        // _pos is 1-based; the match ignores case and is by prefix only, so 'IFX' also matches IF,
        // and a word running past the end of the line never matches.
        if (_source.Length < _pos + s.Length - 1) return false;
        for (int i = 0; i < s.Length; i++)
            if (MilezoAscii.UpCase(_source[_pos + i - 1]) != MilezoAscii.UpCase(s[i])) return false;
        return true;
    }

    /// <summary>
    /// Reads from the line start, so it finds the current statement because processed parts have
    /// been blanked.
    /// </summary>
    private string FirstWord()
    {
        int i = 0;
        for (; i < _source.Length && _source[i] == ' '; i++) { }
        int s = i;
        for (; i < _source.Length && _source[i] != ' '; i++) { }
        return _source.Substring(s, i - s);
    }

    /// <summary>Присваивание в форме (S_SIMPLEORMOVE).</summary>
    private void MoveStm()
    {
        // Compiles target := expression and stores into the target with an 's' command; a '$'
        // target is stored under 'A','@'. Otherwise the target is one letter plus an optional
        // letter or digit, with '?' when there is none.
        int start = _prog.Count;
        char ch1 = _source[_pos - 1];
        char ch2 = _pos >= _source.Length ? '?' : _source[_pos];
        ch1 = MilezoAscii.UpCase(ch1);
        ch2 = MilezoAscii.UpCase(ch2);
        if (ch1 == '$') { NextCh(); NextCh(); Expression(); ch2 = ' '; }
        else
        {
            if ((ch2 >= 'A' && ch2 <= 'Z') || (ch2 >= '0' && ch2 <= '9')) { /* ok */ } else ch2 = '?';
            if (ch2 != '?') _pos++;
            NextCh(); NextCh();
            Expression();
        }

        Append(new CmdNode { Cmd = 's', C1 = ch1 == '$' ? 'A' : ch1, C2 = ch1 == '$' ? '@' : ch2 });

        // BasicOptimize: N := N + 1 и т.п. — пошаблонная замена сегмента
        // одной командой после сохранения var1/var2.
        _vCh1 = ch1; _vCh2 = ch2;
        var seg = _prog.GetRange(start, _prog.Count - start);
        CmdNode? rep = null;
        if (MatchOpt(seg, "vr+s") && SameVar(seg[0].C1, seg[0].C2, seg[3].C1, seg[3].C2))
            rep = new CmdNode { Cmd = '\u0082', Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Double1 = seg[1].Rdb };
        else if (MatchOpt(seg, "vr-s") && SameVar(seg[0].C1, seg[0].C2, seg[3].C1, seg[3].C2))
            rep = new CmdNode { Cmd = '\u0083', Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Double1 = seg[1].Rdb };
        else if (MatchOpt(seg, "vs"))
            rep = new CmdNode { Cmd = '\u0084', Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Varia2C1 = seg[1].C1, Varia2C2 = seg[1].C2 };
        else if (MatchOpt(seg, "rs"))
            rep = new CmdNode { Cmd = '\u0085', Varia1C1 = seg[1].C1, Varia1C2 = seg[1].C2, Double1 = seg[0].Rdb };
        else if (MatchOpt(seg, "Ls"))
            rep = new CmdNode { Cmd = '\u0089', Varia1C1 = seg[1].C1, Varia1C2 = seg[1].C2, String1 = seg[0].Ps };
        if (rep != null)
        {
            // The replacement takes the statement's line and the cursor position after it.
            rep.SrcLine = _lineNum; rep.SrcPos = _pos;
            _prog.RemoveRange(start, seg.Count);
            _prog.Add(rep);
        }
    }

    private static bool SameVar(char c1, char c2, char d1, char d2) => c1 == d1 && c2 == d2;

    /// <summary>
    /// Matches only when the segment has exactly as many commands as the pattern has letters.
    /// </summary>
    private static bool MatchOpt(List<CmdNode> seg, string pattern)
    {
        if (seg.Count != pattern.Length) return false;
        for (int i = 0; i < pattern.Length; i++) if (seg[i].Cmd != pattern[i]) return false;
        return true;
    }

    /// <summary>
    /// Handles ':name', GOTO name and CALL name. For a label or GOTO the command comes first and
    /// gets its name at the end, so parameter commands follow it. For CALL the named command comes
    /// last, after one 'm' per argument expression. Label parameters are variable names giving 'M'
    /// commands. The counter errors when it reaches 32, so at most 31 parameters fit.
    /// </summary>
    private void LabelProc(char kind)
    {                                  // label/goto/call
        int lstr = -1;      // для метки/перехода — индекс команды с именем
        if (kind == ':' || kind == 'g') Append(new CmdNode { Cmd = kind });
        if (kind == 'c' || kind == 'g') { GetCh(); GetCh(); GetCh(); }  // 'CALL','GOTO'
        if (kind == ':' || kind == 'g') lstr = _prog.Count - 1;
        // '(' сразу за именем открывает список параметров (кроме GOTO);
        // `((` и `))` обрамляют список.
        NextCh();
        string acc = "";
        bool stop = false, paren = false;
        // The name runs to end of line, a blank, a comma or ']'; ';' ends the statement and,
        // except for GOTO, '(' opens the parameter list.
        while (!(_ch == '\r' || _ch == ' ' || _ch == ',' || _ch == ']'))
        {
            if (_ch == ';') { stop = true; break; }
            if (_ch == '(' && kind != 'g') { paren = true; break; }
            acc += _ch;
            GetCh();
        }
        if (!stop && !paren)
        {
            NextCh();
            paren = _ch == '(';
        }
        if (paren)
        {
            // A doubled '((' is accepted, and then a closing '))' is consumed as well.
            bool dbl = _ch == '(' && _pos < _lineChars.Length && _lineChars[_pos] == '(';
            if (dbl) _pos++;                                 // второй '('
            int k = 0;
            do
            {
                NextCh();

                k++;
                if (k >= ParamsLimit) { CompilerError(" Слишком много паpаметpов"); return; }
                if (kind == 'c')
                {
                    Expression();
                    if (Error != null) return;
                    Append(new CmdNode { Cmd = 'm', NFun = k });    // FCALL
                }
                else
                {
                    char v1 = MilezoAscii.UpCase(_source[_pos - 1]);
                    char v2 = _pos >= _source.Length ? '?' : MilezoAscii.UpCase(_source[_pos]);
                    if (!((v2 >= 'A' && v2 <= 'Z') || (v2 >= '0' && v2 <= '9'))) v2 = '?';
                    if (v2 != '?') _pos++;
                    Append(new CmdNode { Cmd = 'M', C1 = v1, C2 = v2, NFun = k });   // FVARPASSED
                    NextCh();
                }
            } while (_ch == ',');
            if (_ch != ')') { CompilerError(CloseParenExpected); return; }
            NextCh();
            if (dbl && _ch == ')') NextCh();  // "))"
        }
        if (lstr >= 0) _prog[lstr].Ls = acc;
        else Append(new CmdNode { Cmd = kind, Ls = acc });
    }

    /// <summary>
    /// FOR I := a TO b compiles the assignment first. It then places label 'f&lt;id&gt;
    /// &lt;depth&gt;' before the limit expression and emits command 150 + dir (151 for TO, 152 for
    /// DOWNTO) with the loop variable and label 'r&lt;id&gt; &lt;depth&gt;'. The counter is raised
    /// before SpecF, so the first FOR at depth 1 with no offset gets id 'B'.
    /// </summary>
    private void ForStm()
    {                                      // FOR
        NextCh(); NextCh(); NextCh();       // позиция на переменной
        MoveStm();                          // I := выражение
        if (Error != null) return;
        string direction = GetLexem();
        int dir;
        if (RupCompare.EqStrRup(direction, "TO")) dir = 1;
        else if (RupCompare.EqStrRup(direction, "DOWNTO")) dir = 2;
        else { CompilerError("Должно идти TO или DOWNTO"); return; }
        NextCh();
        int level = _forN.Count;
        if (_forNCounters.Count == level) _forNCounters.Add(0);
        string id = SpecF(++_forNCounters[level] + _firstOffset), depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = ':', Ls = "f" + id + " " + depth });
        Expression();
        if (Error != null) return;
        _forN.Add(dir);
        _forVarC1.Add(_vCh1); _forVarC2.Add(_vCh2);
        Append(new CmdNode { Cmd = (char)(150 + dir), Varia1C1 = _vCh1, Varia1C2 = _vCh2, Ls = "r" + id + " " + depth, NFun = dir });
        // Writing ';' just before the cursor makes CompileSource treat the rest of the line as the
        // next statement, so a body can follow on the same line.
        if (_pos < _lineChars.Length) { _pos--; _lineChars[_pos - 1] = ';'; }     // Fpos--; sourceline[Fpos]:=';'
    }

    private void EndForStm()
    {
        if (_forN.Count == 0) { CompilerError(" Еще не было FOR"); return; }
        int level = _forN.Count - 1;
        int dir = _forN[level];
        _forN.RemoveAt(level);
        string id = SpecF(_forNCounters[level] + _firstOffset), depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = dir == 1 ? '\u008D' : '\u008E', Varia1C1 = _forVarC1[level], Varia1C2 = _forVarC2[level], Ls = "f" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "r" + id + " " + depth });
        _forVarC1.RemoveAt(level); _forVarC2.RemoveAt(level);
    }

    /// <summary>
    /// Places label 'w&lt;id&gt; &lt;depth&gt;', compiles the condition and emits the same
    /// conditional jump IF uses, naming 'h&lt;id&gt; &lt;depth&gt;'; ENDWHILE then jumps back to
    /// 'w' and places 'h'.
    /// </summary>
    private void WhileStm()
    {                                     // WHILE
        NextCh(); NextCh(); NextCh(); NextCh(); NextCh();   // skip_word('WHILE')
        int level = _whileN.Count;
        if (_whileNCounters.Count == level) _whileNCounters.Add(0);
        string id = SpecF(++_whileNCounters[level] + _firstOffset), depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = ':', Ls = "w" + id + " " + depth });
        Expression();
        if (Error != null) return;
        if (_pos < _lineChars.Length) { _pos--; _lineChars[_pos - 1] = ';'; }     // Fpos--; sourceline[Fpos]:=';'
        Append(new CmdNode { Cmd = '\u009A', Ls = "h" + id + " " + depth });
        _whileN.Add(1);
    }

    private void EndWhileStm()
    {
        if (_whileN.Count == 0) { CompilerError(" Еще не было WHILE"); return; }
        int level = _whileN.Count - 1;
        _whileN.RemoveAt(level);
        string id = SpecF(_whileNCounters[level] + _firstOffset), depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "w" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "h" + id + " " + depth });
    }

    /// <summary>
    /// '#name' starts a loop over an account. Unless the name is empty or starts with '*', it must
    /// be an account directly under the root of Accounts with at least one subaccount. ErrorPos
    /// moves back by the name length so the error points at the name's start.
    /// </summary>
    private void LoopStm()
    {                                      // S_LOOP
        NextCh();               // skip '#'
        string acc = "";
        while (!(_ch == '\r' || _ch == ' ' || _ch == ',' || _ch == ']'))
        {
            acc += _ch;
            GetCh();
        }
        if (acc != "" && acc[0] != '*')       // имя с '*' счётом не проверяется
        {
            AccountNode? found = Accounts?.Find(acc);
            if (found == null) { CompilerError(" Упомянутый в цикле счет " + acc + " отсутствует"); ErrorPos -= acc.Length; return; }
            if (!ReferenceEquals(found.Parent, Accounts!.Root)) { CompilerError(" В цикле упомянут не счет, а субсчет " + acc); ErrorPos -= acc.Length; return; }
            if (found.Children.Count == 0) { CompilerError(" Упомянутый в цикле счет " + acc + " не имеет субсчетов"); ErrorPos -= acc.Length; return; }
        }
        NextCh();
        // '#name SORT expr' expands into a loop over the account that counts steps in #N. At each
        // step it stores the sort expression and the N1 value of '#' through two '}' commands,
        // then sorts arrays '>' and '?' and ends with a '#' command with NFun 1.
        if (MilezoAscii.UpCase(_ch) == 'S')
        {
            if (new string(GetLexem().Select(MilezoAscii.UpCase).ToArray()) != "SORT") { CompilerError(" Должно идти SORT"); return; }
            NextCh();                    // S_SORTLOOP
            PushReal(0);
            Append(new CmdNode { Cmd = 's', C1 = 'N', C2 = ':' });          // #N:=0
            Append(new CmdNode { Cmd = '#', Ls = acc, NFun = 0 });          // LOOP
            PushVar('N', ':');                                              // #N
            PushReal(1);
            Append('+');
            Append(new CmdNode { Cmd = 's', C1 = 'N', C2 = ':' });          // #N:=#N+1
            PushVar('N', ':');                                              // #N
            Expression();                                                    // сортировочное выражение
            if (Error != null) return;
            Append(new CmdNode { Cmd = '}', C1 = '>' });                    // extra_2
            Append('y');                                                    // [
            PushVar('N', ':');                                              // #N
            PushAcnt("#");                                                  // #
            PushFun("N1");
            Append(new CmdNode { Cmd = '}', C1 = '?' });                    // extra_2
            Append('y');                                                    // [
            Append(new CmdNode { Cmd = '#', Ls = "", NFun = 0 });           // LOOPNEXT (дно цикла)
            Append(new CmdNode { Cmd = ')', C1 = '>', C2 = '@', NFun = 1 });  // FSORTARRAY '>@'
            Append(new CmdNode { Cmd = ')', C1 = '?', C2 = '@', NFun = 2 });  // FSORTARRAY '?@'
            Append(new CmdNode { Cmd = '#', Ls = acc, NFun = 1 });          // LOOPEND
            return;
        }
        Append(new CmdNode { Cmd = '#', Ls = acc });
    }

    /// <summary>Следующее лексическое слово (get_lexem).</summary>
    private string GetLexem()
    {
        // Stops at end of line, a blank or ';' and returns the word as written, without changing
        // case.
        string acc = "";
        while (!(_ch == '\r' || _ch == ' ' || _ch == ';'))  // ';' — разделитель операторов
        {
            acc += _ch;
            GetCh();
        }
        return acc;
    }

    /// <summary>Буквенное слово в верхнем регистре.</summary>
    private string GetWordLexem()
    {
        // Takes letters only and upper-cases them, so 'to' and 'TO' compare equal.
        string acc = "";
        while (ExprCompiler.IsLetter(_ch))
        {
            acc += MilezoAscii.UpCase(_ch);
            GetCh();
        }
        return acc;
    }

    /// <summary>
    /// PRINTSTR expr emits 'Ä'. With TO it needs FILE and a file expression: plain TO and TO
    /// &gt;&gt; give 'Æ', while TO &gt; gives 'Å'.
    /// </summary>
    private void BasicPrintStm()
    {                                // PRINTSTR

        _pos += 8;
        NextCh();
        Expression();
        if (Error != null) return;
        if (MilezoAscii.UpCase(_ch) == 'T')
        {
            if (GetWordLexem() != "TO") { CompilerError("После PRINTSTR s может следовать только ТО"); return; }
            GetNonBlank();                     // BLANK_SKIP
            char cmd = 'Æ';
            if (_ch == '>')
            {
                GetCh();
                if (_ch == '>') NextCh();      // OpenForAppend
                else { GetNonBlank(); cmd = 'Å'; }   // OpenForCreate + BLANK_SKIP
            }
            if (MilezoAscii.UpCase(_ch) != 'F') { CompilerError("После TO или > или >> должно следовать FILE"); return; }
            if (GetWordLexem() != "FILE") { CompilerError("После TO или > или >> должно следовать FILE"); return; }
            GetNonBlank();                     // BLANK_SKIP (после FILE)
            Expression();
            if (Error != null) return;
            Append(new CmdNode { Cmd = cmd });
        }
        else Append(new CmdNode { Cmd = 'Ä' });
    }

    /// <summary>
    /// The variable is one letter plus an optional letter or digit, '$' is kept as written, and
    /// everything after the name to the end of the line becomes the question text in Ps.
    /// </summary>
    private void QuestionStm()
    {                          // '?'-вопрос формы
        NextCh();
        char c1 = _source[_pos - 1], c2 = _pos >= _source.Length ? '?' : _source[_pos];
        string question;
        if (c1 == '$') { }
        else
        {
            c1 = MilezoAscii.UpCase(c1);
            c2 = MilezoAscii.UpCase(c2);
            if (c1 < 'A' || c1 > 'Z') { CompilerError(" Должно идти имя пеpеменной"); return; }
            if (!((c2 >= 'A' && c2 <= 'Z') || (c2 >= '0' && c2 <= '9'))) c2 = '?';
            if (c2 != '?') _pos++;
        }
        NextCh();
        question = _pos <= _source.Length ? _source.Substring(_pos - 1) : "";
        Append(new CmdNode { Cmd = '?', C1 = c1, C2 = c2, Ps = question }); // QUESTION
    }

    /// <summary>Суффикс метки: номер, записанный буквами 'A'..'Z' по основанию 26.</summary>
    private static string SpecF(long t)
    {
        if (t < 0) return "-" + SpecF(-t);
        // Examples: 0 gives 'A', 1 gives 'B', 27 gives 'BB' (27 / 26 = 1 and 27 % 26 = 1).
        if (t >= 26) return SpecF(t / 26) + SpecF(t % 26);
        return ((char)(65 + t)).ToString();
    }

    /// <summary>
    /// Index of the last '!' command, -1 before the first; ConditionStm links each new '!' from it.
    /// </summary>
    private int _lastExcl = -1;

    /// <summary>
    /// Pushes a new IF with branch 1, at most 30 deep, and emits a jump-if-not to label
    /// 'e&lt;id&gt; &lt;depth&gt; 1'. Example: the first IF at depth 1 with no offset has id 'B';
    /// an ELSE then emits a jump to 'dB 1' and label 'eB 1 1', and ENDIF places 'dB 1'.
    /// </summary>
    private void IfStm()
    {                                         // S_IF
        if (_ifElseIf.Count >= IfStackLimit) { CompilerError(IfStackOverflow); return; }
        int level = _ifElseIf.Count;
        if (_ifN.Count == level) _ifN.Add(0);
        string id = SpecF(++_ifN[level] + _firstOffset), depth = (level + 1).ToString(CultureInfo.InvariantCulture);
        _ifElseIf.Add(1);
        NextCh();
        NextCh();
        Expression();
        if (Error != null) return;
        if (_pos < _lineChars.Length) { _pos--; _lineChars[_pos - 1] = ';'; }     // Fpos--; sourceline[Fpos]:=';'
        Append(new CmdNode { Cmd = '\u009A', Ls = "e" + id + " " + depth + " " + 1 });     // JMACROIFNOT
    }

    /// <summary>ELSE или ELSEIF — различаются по символам после 'ELSE'.</summary>
    private void ElseDispatch()
    {
        // _pos points at the 'E', so _source[_pos + 3] is the character right after ELSE. 'IF'
        // there means ELSEIF; a line ending at ELSE, or a space after it, means ELSE, and in the
        // space case a ';' written at the cursor lets the rest of the line compile as the else
        // branch.
        int sl = _source.Length;
        if (sl > _pos + 4)
        {
            // после 'ELSE' идёт 'IF' — ELSEIF
            if (MilezoAscii.UpCase(_source[_pos + 3]) == 'I' && MilezoAscii.UpCase(_source[_pos + 4]) == 'F')
            { if (sl > _pos + 5) _pos += 6; ElseIfStm(); return; }   // len('ELSEIF')
        }
        else if (sl == _pos + 3) { ElseStm(); return; }    // 'ELSE' в конце строки
        if (_pos + 3 < sl && _source[_pos + 3] == ' ') { _pos += 4; ElseStm(); if (Error == null) _lineChars[_pos - 1] = ';'; }
        else CompilerError("Должно идти ELSEIF или ELSE");
    }

    /// <summary>
    /// Ends the current branch with a jump to 'd&lt;id&gt; &lt;depth&gt;', places the label for the
    /// previous condition's failure, then compiles the new condition with a jump-if-not to the next
    /// branch number. Example: the first ELSEIF of IF 'B' at depth 1 places 'eB 1 1' and jumps to
    /// 'eB 1 2'.
    /// </summary>
    private void ElseIfStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[_ifElseIf.Count - 1];
        if (branch == -1) { CompilerError(ElseAfterElse); return; }
        string id = SpecF(counter + _firstOffset), depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "d" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch.ToString() });
        _ifElseIf[_ifElseIf.Count - 1]++;
        NextCh();
        Expression();
        if (Error != null) return;
        if (_pos < _lineChars.Length) { _pos--; _lineChars[_pos - 1] = ';'; }
        Append(new CmdNode { Cmd = '\u009A', Ls = "e" + id + " " + depth + " " + (branch + 1).ToString() });   // JMACROIFNOT
    }

    /// <summary>
    /// Works like ELSEIF without a condition; branch becomes -1 so a later ELSE or ELSEIF is
    /// rejected and ENDIF knows the last 'e' label is already placed.
    /// </summary>
    private void ElseStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[_ifElseIf.Count - 1];
        if (branch == -1) { CompilerError(ElseAfterElse); return; }
        string id = SpecF(counter + _firstOffset), depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        Append(new CmdNode { Cmd = 'g', Ls = "d" + id + " " + depth });
        Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch.ToString() });
        _ifElseIf[_ifElseIf.Count - 1] = -1;
    }

    /// <summary>
    /// Places the still-open 'e' label unless ELSE did so, and the 'd' label only when ELSE or
    /// ELSEIF jumped to it, so a plain IF…ENDIF (branch 1) gets no 'd' label.
    /// </summary>
    private void EndIfStm()
    {
        if (_ifElseIf.Count == 0) { CompilerError(NoIfSeen); return; }
        int counter = _ifN[_ifElseIf.Count - 1];
        int branch = _ifElseIf[_ifElseIf.Count - 1];
        string id = SpecF(counter + _firstOffset), depth = _ifElseIf.Count.ToString(CultureInfo.InvariantCulture);
        if (branch != -1) Append(new CmdNode { Cmd = ':', Ls = "e" + id + " " + depth + " " + branch.ToString() });
        _ifElseIf.RemoveAt(_ifElseIf.Count - 1);
        if (branch != 1) Append(new CmdNode { Cmd = ':', Ls = "d" + id + " " + depth });  // ELSESTR
    }

    /// <summary>
    /// Turns a line that is not a statement into print commands: literal runs as 'p', '^' fields
    /// through FormatProc, '{' and '}' as 'P', then a newline unless the line ends with '\', which
    /// is dropped. A trailing '&gt; FILE x' or '&gt;&gt; FILE x' puts the output between two '\'
    /// commands, the first naming the file variable and the append mode.
    /// </summary>
    private void SimpleLineProc(bool readOnly)
    {                                  // simple_line_proc
        string src = _source;
        bool redirected = IsItRedirection(ref src, out char fc1, out char fc2, out bool fileAppend);
        if (redirected) Append(new CmdNode { Cmd = '\\', C1 = fc1, C2 = fc2, NFun = fileAppend ? 1 : 0 });
        // After a ';' split a plain-text remainder is printed only when it is redirected.
        if (readOnly && !redirected) return;
        bool crlf = true;
        if (src.EndsWith('\\')) { crlf = false; src = src[..^1]; }

        // строка только из '^' и пробелов
        if (TrySimpleExtraCur(src)) return;

        int i = 0; int n = src.Length;
        while (i < n)
        {
            if (src[i] == '^') FormatProc(src, ref i);
            else if (src[i] == '{' || src[i] == '}')
            {
                Append(new CmdNode { Cmd = 'P', C1 = ' ', C2 = src[i] == '{' ? '-' : '+' });    // FTHINSTRCHARCODE
                i++;
            }
            else
            {
                int start = i;
                while (i < n && src[i] != '^' && src[i] != '{' && src[i] != '}') i++;
                Append(new CmdNode { Cmd = 'p', Ps = src.Substring(start, i - start) });    // FPRINTSTR
            }
            if (Error != null) return;
        }
        if (crlf) Append(new CmdNode { Cmd = 'p', Ps = "\n" });
        if (redirected) Append(new CmdNode { Cmd = '\\', C1 = ' ', C2 = ' ' });
    }

    /// <summary>Строка — только '^'-символы и пробелы с ≥1 '^'.</summary>
    private bool TrySimpleExtraCur(string s)
    {
        // Example: '  ^^^ ^' has its first '^' at index 2, so M is 3 and the width is 3, the run
        // up to the next space.
        foreach (char ch in s) if (ch != ' ' && ch != '^') return false;
        int idx = s.IndexOf('^');
        if (idx < 0) return false;
        string tail = s.Substring(idx);
        int width = tail.IndexOf(' ');
        if (width < 0) width = tail.Length;
        Append(new CmdNode { Cmd = 'P', C1 = '+', C2 = '+', NFun = width, M = idx + 1 });  // sam_ex_cur
        return true;
    }

    /// <summary>
    /// Reads one '^' field from s[i]. Leading '^' and a one- or two-character name count toward the
    /// width, '^' after the name are fraction digits added to it, and i stops after the field.
    /// Example: '^^X^^' gives X, width 5, 2 fraction digits; '^^AB' gives AB, width 4, none. A
    /// field with no name before another character prints a blank variable.
    /// </summary>
    private void FormatProc(string s, ref int i)
    {                        // format_proc
        char varia1c1 = '\0', varia1c2 = '\0';
        int width = 0, frac = 0; int n = s.Length;
        while (i < n)
        {
            if (s[i] == '^') { width++; }
            else
            {
                if (ExprCompiler.IsLetter(s[i]) || s[i] == '$')
                {
                    varia1c1 = s[i]; i = i + 1; width++;
                    varia1c2 = i >= n ? '?' : s[i];
                    varia1c1 = MilezoAscii.UpCase(varia1c1);
                    varia1c2 = MilezoAscii.UpCase(varia1c2);
                    if (!((varia1c2 >= 'A' && varia1c2 <= 'Z') || (varia1c2 >= '0' && varia1c2 <= '9'))) varia1c2 = ' ';
                    if (varia1c2 != ' ') { i = i + 1; width++; if (!(i < n && s[i] == '^')) { DoPrintVar(varia1c1, varia1c2, width, 0, i + 1); return; } }
                    else if (!(i < n && s[i] == '^')) { DoPrintVar(varia1c1, ' ', width, 0, i + 1); return; }
                    break;
                }
                else { DoPrintVar(' ', ' ', width, 0, 1); return; }
            }
            i = i + 1;
        }
        for (; i < n; i++)    // StopProcessing
        {
            if (s[i] == '^') frac++;
            else { DoPrintVar(varia1c1, varia1c2, width + frac, frac, i + 1); return; }
        }
        DoPrintVar(varia1c1, varia1c2, width + frac, frac, i + 1);   // Fpos=srclength+1
    }

    /// <summary>
    /// Sets SrcLine and SrcPos itself; srcPos is the 1-based column after the field.
    /// </summary>
    private void DoPrintVar(char c1, char c2, int width, int frac, int srcPos) => _prog.Add(new CmdNode
    { Cmd = 'P', C1 = c1, C2 = c2, NFun = width, M = frac, SrcLine = _lineNum, SrcPos = srcPos });

    /// <summary>
    /// Only the last '&gt;' is considered: if the text after it is not a file name, the line is not
    /// redirected even with an earlier '&gt;'. On success s loses the '&gt;' or '&gt;&gt;' and all
    /// after it. Example: 'Sum ^^^ &gt;&gt; FILE AB' gives variable A,B, append true and s 'Sum ^^^
    /// '.
    /// </summary>
    private bool IsItRedirection(ref string s, out char fc1, out char fc2, out bool fileAppend)
    {
        fc1 = ' '; fc2 = ' '; fileAppend = false;
        for (int i = s.Length - 1; i >= 0; i--)
        {
            if (s[i] == '>')
            {
                if (!IsItFileName(s.Substring(i + 1), out fc1, out fc2)) return false;
                if (i > 0 && s[i - 1] == '>') { fileAppend = true; s = s[..(i - 1)]; }
                else s = s[..i];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Expects 'FILE ' and then, after optional blanks, a letter plus an optional letter or digit;
    /// a one-letter name sets fc2 to '?'. Example: 'FILE A' gives A and '?', 'FILE  B7' gives B and
    /// '7'.
    /// </summary>
    private static bool IsItFileName(string s, out char fc1, out char fc2)
    {
        fc1 = ' '; fc2 = ' ';
        s = StripFun(s);
        if (s.Length < 6) return false;
        if (MilezoAscii.UpCase(s[0]) != 'F' || MilezoAscii.UpCase(s[1]) != 'I' || MilezoAscii.UpCase(s[2]) != 'L'
            || MilezoAscii.UpCase(s[3]) != 'E' || MilezoAscii.UpCase(s[4]) != ' ') return false;
        if (s.Length > 6)
        {
            fc2 = MilezoAscii.UpCase(s[^1]); fc1 = MilezoAscii.UpCase(s[^2]);
            if (!(ExprCompiler.IsLetter(fc1) && (ExprCompiler.IsLetter(fc2) || (fc2 >= '0' && fc2 <= '9')))) return false;
            for (int i = 5; i < s.Length - 2; i++) if (s[i] != ' ') return false;
        }
        else
        {
            fc2 = '?'; fc1 = MilezoAscii.UpCase(s[^1]);
            if (!ExprCompiler.IsLetter(fc1)) return false;
            for (int i = 5; i < s.Length - 1; i++) if (s[i] != ' ') return false;
        }
        return true;
    }

    /// <summary>
    /// Trims blanks at both ends; an empty or all-blank string becomes a single space.
    /// </summary>
    private static string StripFun(string s)
    {
        int n = 0;
        for (int i = s.Length - 1; i >= 0; i--) if (s[i] != ' ') { n = i + 1; break; }
        s = n == 0 ? " " : s.Substring(0, n);
        int k = 0;
        for (int i = 0; i < s.Length; i++) if (s[i] != ' ') { k = i; break; }
        return s.Substring(k);
    }

    private static bool IsEmptyS(string s) { foreach (var c in s) if (c != ' ') return false; return true; }

    /// <summary>
    /// Every command gets the current line and file; SrcPos is kept when the caller set it,
    /// otherwise it takes the cursor position.
    /// </summary>
    private void Append(CmdNode node)
    {
        node.SrcLine = _lineNum;
        if (node.SrcPos == 0) node.SrcPos = _pos;
        node.SrcFile = (byte)_srcFile;
        _prog.Add(node);
    }

    /// <summary>Таблица шаблонов фактов (PROTO.RPT). Без неё FACT, SEARCH и TOTAL
    /// по шаблону дают ошибку компиляции.</summary>
    public FactsStore? FactsProto { get; set; }

    /// <summary>FACT по шаблону из FactsProto: литерал шаблона, выражения полей,
    /// затем число полей.</summary>
    private void FactStm()
    {
        for (int i = 0; i < 4; i++) NextCh();             // skip_word('FACT')
        if (_ch == '\r') { CompilerError("Должно идти выpажение"); return; }
        if (FactsProto == null) { CompilerError(NotPorted("fact без PROTO.RPT")); return; }
        // ProtoBegin matches the start of the remaining text against the templates and returns an
        // index, 0 meaning no match, plus how many characters to skip.
        int u_ind = FactsProto.ProtoBegin(_pos <= _source.Length ? _source.Substring(_pos - 1) : "",
                                          out int skip);
        if (u_ind == 0) { CompilerError("Несоответствие факта пpототипу"); return; }
        PushLiteral(FactsProto.ProtoString(u_ind));
        for (int i = 0; i < skip; i++) GetCh();   // GetCh, не NextCh
        GetNonBlank();                             // BLANK_SKIP
        // count starts at 1 for the template literal and grows with each field expression. After
        // each expression ProtoContinue must accept the following text, and the loop ends at line
        // end or when nothing is left to skip. Example: a fact with two fields pushes count 3.
        int count = 1;
        while (true)
        {
            Expression();
            if (Error != null) return;
            count++;
            string str = (_ch == '\r' || _pos > _source.Length) ? "" : _source.Substring(_pos - 1);
            if (str == "") break;
            if (!FactsProto.ProtoContinue(str, u_ind, count, out skip)) { CompilerError("Несоответствие факта пpототипу"); return; }
            if (skip == 0) break;
            for (int i = 0; i < skip; i++) GetCh();
            GetNonBlank();                             // BLANK_SKIP
        }
        PushReal(count);
        Append(new CmdNode { Cmd = 'F' });
    }
    /// <summary>
    /// Compiles SEARCH, SELECT, TOTAL, NEWS, ERASE and NERASE with the letter passed in; SELECT and
    /// NERASE use the default skip of 6. It takes pairs '{a,b}{c,d}…' with their count and 333
    /// pushed after them, '?' items separated by commas, or a FactsProto template followed by items
    /// checked with ProtoContinue.
    /// </summary>
    private void SearchTotalStm(char kind)
    {
        int skipwordcount = kind switch { 'S' => 6, 'T' => 5, 'N' => 4, 'e' => 5, _ => 6 };   // len('SEARCH'/'TOTAL'/'NEWS'/'ERASE')
        for (int i = 0; i < skipwordcount; i++) NextCh();
        if (_ch == '\r') { CompilerError("Должно идти описание искомого"); return; }
        if (_ch == '{')
        {
            // форма {...} — N множеств с enddo=333
            int cnt = 0;
            do
            {
                NextCh();
                Expression(); if (Error != null) return;
                if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                NextCh(); Expression(); if (Error != null) return;
                if (_ch != '}') { CompilerError("Должна идти \"}\""); return; }
                NextCh(); cnt++;
            } while (_ch == '{');
            PushReal(cnt);
            PushReal(333);
            Append(new CmdNode { Cmd = kind });
            return;
        }
        if (FactsProto == null) { CompilerError(NotPorted("search/total без PROTO.RPT")); return; }
        bool enddo = false;
        int u_ind = 0;
        int count;
        // A leading '?' skips the template, and items are then read only while commas follow.
        if (_ch == '?') { enddo = true; count = 0; }
        else
        {
            int u_ind2 = FactsProto.ProtoBegin(_pos <= _source.Length ? _source.Substring(_pos - 1) : "",
                                               out int skip);
            if (u_ind2 == 0) { CompilerError("Несоответствие опеpатоpа пpототипу"); return; }
            u_ind = u_ind2;
            string str = FactsProto.ProtoString(u_ind2);
            for (int i = 0; i < skip; i++) GetCh();   // GetCh, не NextCh
            GetNonBlank();
            // после шаблона вместо выражений может идти форма {...} —
            // N групп образец+выражение → enddo=333.
            if (_ch == '{')
            {
                // With '{' groups after a template, 1 and the template literal are pushed first,
                // the count starts at 1 and each group adds one, and 333 follows the count as in
                // the plain '{' form.
                int cnt2 = 1;
                PushReal(1); PushLiteral(str);
                do
                {
                    NextCh();
                    Expression(); if (Error != null) return;
                    if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                    NextCh(); Expression(); if (Error != null) return;
                    if (_ch != '}') { CompilerError("Должна идти \"}\""); return; }
                    NextCh(); cnt2++;
                } while (_ch == '{');
                PushReal(cnt2);
                PushReal(333);
                Append(new CmdNode { Cmd = kind });
                return;
            }
            PushLiteral(str);
            PushReal(1);
            count = 1;
        }
        while (true)
        {
            // Each item adds one to count and pushes a marker after its value: '?x' searches into
            // variable x with 0, '??' pushes '??' with 2, '`expr' pushes 3 and a plain expression
            // pushes 1.
            if (_ch == '?')
            {
                NextCh();
                if (ExprCompiler.IsLetter(_ch) || _ch == '$')
                {
                    char c1 = MilezoAscii.UpCase(_ch);
                    GetCh();
                    char c2 = '?';
                    if (_ch == '\r' || _ch == ' ' || _ch == ',') { /* следующий символ — разделитель */ }
                    else
                    {
                        if (!ExprCompiler.IsLetter(_ch) && !(_ch >= '0' && _ch <= '9')) { CompilerError("должно идти имя пеpеменной"); return; }
                        c2 = MilezoAscii.UpCase(_ch);
                    }
                    Append(new CmdNode { Cmd = '\u008C', C1 = c1, C2 = c2 });  // FIND_VAR <x[y]>
                    PushReal(0);
                    count++;
                }
                else if (_ch == '?') { PushLiteral("??"); PushReal(2); count++; }
                else { CompilerError("должно идти имя пеpеменной или \"?\""); return; }
                if (_ch != ',') NextCh();
                if (!enddo)
                {
                    string str = (_ch == '\r' || _pos > _source.Length) ? "" : _source.Substring(_pos - 1);
                    if (str == "") break;
                    if (!FactsProto.ProtoContinue(str, u_ind, count, out int skip)) { CompilerError("Несоответствие факта пpототипу"); return; }
                    if (skip == 0) break;
                    for (int i = 0; i < skip; i++) GetCh();
                    GetNonBlank();          // BLANK_SKIP
                }
                else
                {
                    if (_ch != ',') break;
                    NextCh();
                }
            }
            else
            {
                bool equal = _ch == '`';     // '`' — Param=3
                if (equal) NextCh();
                Expression();
                if (Error != null) return;
                PushReal(equal ? 3 : 1);
                count++;
                if (!enddo)
                {
                    string str = (_ch == '\r' || _pos > _source.Length) ? "" : _source.Substring(_pos - 1);
                    if (str == "") break;
                    if (!FactsProto.ProtoContinue(str, u_ind, count, out int skip)) { CompilerError("Несоответствие факта пpототипу"); return; }
                    if (skip == 0) break;
                    for (int i = 0; i < skip; i++) GetCh();
                    GetNonBlank();          // BLANK_SKIP
                }
                else
                {
                    if (_ch != ',') break;
                    NextCh();
                }
            }
        }
        // Example: a template with one plain expression and one '?x' item pushes count 3 before
        // the command.
        PushReal(count);
        Append(new CmdNode { Cmd = kind });
    }

    /// <summary>
    /// REWIND FACTS emits 'R', REWIND FACTS RANGE a, b compiles both bounds and emits 'G', and
    /// REWIND BUFFER emits 'B'; any other word is an error.
    /// </summary>
    private void RewindStm()
    {                                        // S_REWIND
        for (int i = 0; i < 6; i++) NextCh();     // len('REWIND')
        string lex = GetLexem();
        lex = new string(lex.Select(MilezoAscii.UpCase).ToArray());
        if (lex == "FACTS")
        {
            NextCh();                       // пробел
            string lex2 = GetLexem();
            lex2 = new string(lex2.Select(MilezoAscii.UpCase).ToArray());
            if (lex2 == "RANGE")
            {
                NextCh();                   // ',' или ' '
                Expression();
                if (Error != null) return;
                if (_ch != ',') { CompilerError("Должнa идти \",\""); return; }
                NextCh();
                Expression();
                if (Error != null) return;
                Append(new CmdNode { Cmd = 'G' });     // FREWINDFACTS2
            }
            else if (lex2 == "") Append(new CmdNode { Cmd = 'R' });   // FREWINDFACTS
            else { CompilerError("Должен идти RANGE или конец стpоки"); return; }
        }
        else if (lex == "BUFFER")
        {
            Append(new CmdNode { Cmd = 'B' });          // FREWINDBUFF
        }
        else { CompilerError("Должно идти FACTS или BUFFER"); return; }
    }
}
