/*
 * Compiles a one-line formula into a flat postfix list of CmdNode commands by recursive descent:
 * Expression handles one comparison or IN range over SimpleExpression (+ - |), which is built from
 * Term (% & * / and a leading minus), which is built from Factor (variables, numbers, quoted
 * literals, ~, parentheses and bracketed [..] forms). GetCh and NextCh keep the current character,
 * one character of lookahead and the read position in shared fields. Each parse method expects _ch
 * on its first character and leaves it on the first character it did not use. Errors are recorded
 * in Error, and every caller unwinds by checking it after each sub-parse. CompileExpr resets all
 * state, parses, and when nothing non-constant was seen runs the program once through Computer.Run
 * to fill ConstValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Milezo.Core.Box;
using Milezo.Core.Trees;

namespace Milezo.Core.CompUnit;

/// <summary>Компилятор выражений: аналог TExprCompiler + TCompiler3_0._CompileExpr.</summary>
public class ExprCompiler
{
    /// <summary>
    /// Output program in postfix order; it is cleared per compile, and MergeExpr and the [cp] fold
    /// rewrite its tail in place.
    /// </summary>
    protected readonly List<CmdNode> _prog = new();
    protected string _source = "";
    /// <summary>
    /// Number of characters consumed so far, so _source[_pos - 1] is _ch and _source[_pos] is the
    /// lookahead; Variable bumps it directly to swallow a second name character.
    /// </summary>
    protected int _pos;
    /// <summary>
    /// Current character; it becomes '\r' once input is exhausted, and Literal, GetAcc and the [:
    /// loop test for that as end of input.
    /// </summary>
    protected char _ch;
    /// <summary>
    /// One-character lookahead, '\0' at the end; Expression uses it to spot &lt;&gt;, &lt;=, &gt;=
    /// and IN, and GetAccount uses it to spot [table.
    /// </summary>
    protected char _chn;
    /// <summary>
    /// _digit and _digitVal are recomputed on every GetCh; _digitVal means something only while
    /// _digit is true.
    /// </summary>
    protected bool _digit;
    protected int _digitVal;
    /// <summary>
    /// Stamped into every emitted node as SrcLine; this class sets it only to 0.
    /// </summary>
    protected int _lineNum;

    public string? Error { get; protected set; }
    public int ErrorPos { get; protected set; }
    public int ErrorLineNum { get; protected set; }
    /// <summary>
    /// ConstFlag starts true per compile and is cleared by any variable, bracket form, parenthesis
    /// or ~; while it stays true CompileExpr evaluates the program at once.
    /// </summary>
    public bool ConstFlag { get; private set; }
    public bool UsedSummaFlag { get; private set; }
    /// <summary>
    /// DependMF, DependML, DependDF and DependDL come from the two-character names read in
    /// Variable; DependCT, DependUser, DependGed and DependSed come from the [ct], [user], [ged]
    /// and [sed] forms in GetAccount.
    /// </summary>
    public bool DependMF { get; private set; }
    public bool DependCT { get; protected set; }
    public bool DependUser { get; protected set; }
    public bool DependGed { get; protected set; }
    public bool DependSed { get; protected set; }
    public bool DependML { get; private set; }
    public bool DependDF { get; private set; }
    public bool DependDL { get; private set; }
    public bool ECheckFlag { get; set; }
    /// <summary>
    /// Account tree used by ExistAcntNonStrict to validate account arguments; when it is null,
    /// every plain or @-prefixed account is reported missing.
    /// </summary>
    public AccountTree? Accounts { get; set; }

    /// <summary>
    /// Messages stored in Error by CompilerError; some keep a leading space as part of the text.
    /// </summary>
    internal const string CloseParenExpected = "Должна идти \")\"";
    internal const string InvalidSymbol = "Неожиданный символ";
    internal const string DotDotExpected = " Должно идти \"..\"";
    internal const string QuoteExpected = " Должна идти ";
    protected const string UnknownFunction = " Неизвестная функция";

    /// <summary>
    /// Maps a function code to the number put in NFun of each 'f' command. Keys are the two-letter
    /// codes read after '[' plus numeric aliases, so PushFun can be called with either, and several
    /// keys share a number, e.g. JF and 96 both give 96. The indexer throws KeyNotFoundException
    /// for a missing key, so every code passed to PushFun must be listed here. The default branch
    /// of GetAccount uses membership to tell a known but unhandled code from an unknown one.
    /// </summary>
    private static readonly Dictionary<string, int> NFunByName = new()
    {
        ["EK"] = 1, ["ED"] = 2, ["EA"] = 3, ["BK"] = 4, ["BD"] = 5, ["BA"] = 6,
        ["OK"] = 7, ["OD"] = 8, ["OP"] = 9, ["MP"] = 10, ["AP"] = 11,
        ["AK"] = 12, ["AD"] = 13, ["MK"] = 14, ["MD"] = 15,
        ["NA"] = 16, ["N1"] = 17, ["N2"] = 18, ["AA"] = 19, ["AS"] = 20,
        ["BP"] = 21, ["EP"] = 22, ["NP"] = 23,
        ["WN"] = 24, ["CE"] = 25, ["RO"] = 26, ["TR"] = 27, ["DT"] = 28,
        ["CO"] = 29, ["RE"] = 30, ["PA"] = 31, ["CH"] = 32,
        ["IA"] = 33, ["IY"] = 34, ["IM"] = 35, ["IR"] = 36, ["IS"] = 37,
        ["SA"] = 38, ["SN"] = 39, ["TM"] = 40, ["CP"] = 41,
        ["DA"] = 42, ["DW"] = 43, ["RU"] = 44, ["HZ"] = 45, ["VL"] = 46, ["EX"] = 47,
        ["PS"] = 50, ["F1"] = 51, ["F2"] = 52,
        ["60"] = 60, ["61"] = 61, ["62"] = 62, ["63"] = 63, ["64"] = 64,
        ["65"] = 65, ["66"] = 66, ["67"] = 67, ["68"] = 68,
        ["TA"] = 69, ["70"] = 70, ["71"] = 71, ["72"] = 72, ["73"] = 73, ["74"] = 74, ["75"] = 75, ["76"] = 76,
        ["79"] = 79, ["80"] = 80, ["81"] = 81, ["82"] = 82,
        ["83"] = 83, ["84"] = 84, ["85"] = 85, ["86"] = 86, ["87"] = 87, ["88"] = 88,
        ["90"] = 90, ["91"] = 91, ["92"] = 92, ["93"] = 93,
        ["SF"] = 94, ["HA"] = 95, ["JF"] = 96, ["TF"] = 97, ["98"] = 98, ["99"] = 99,
        ["PW"] = 100, ["96"] = 96, ["FE"] = 101, ["CR"] = 102, ["HC"] = 103, ["DE"] = 104,
        ["UN"] = 105,
        ["SI"] = 106, ["CS"] = 107, ["AR"] = 108, ["SQ"] = 109, ["AB"] = 110, ["RA"] = 111, ["DG"] = 112,
        ["WI"] = 113, ["DO"] = 114, ["113"] = 113, ["114"] = 114, ["115"] = 115,
    };

    /// <summary>
    /// Compiles s and returns a snapshot of the program and flags; vars is used only for the
    /// compile-time run of a constant formula.
    /// </summary>
    public CompiledExpr CompileExpr(string s, VarBlock vars)
    {
        // All per-compile state is reset here, the Depend* flags too, so a reused compiler
        // reports only the dependencies of this formula.
        DependMF = DependML = DependDF = DependDL = false;
        DependCT = DependUser = DependGed = DependSed = false;
        _prog.Clear();
        Error = null;
        ErrorPos = 0;
        ErrorLineNum = 0;
        _lineNum = 0;
        // The formula is assumed constant until a Factor proves otherwise.
        ConstFlag = true;
        UsedSummaFlag = false;
        _source = s;
        // Positions the reader on the first non-blank character before parsing starts.
        GetSource();
        // Parses one expression; on failure, Error, ErrorPos and ErrorLineNum hold the first error
        // that stopped the parse.
        Expression();
        var constValue = 0.0;
        // A formula of only numbers, literals and operators, e.g. 2*3+1, reaches here with
        // ConstFlag true and is executed once against vars, and its DoubleValue becomes
        // ConstValue; otherwise ConstValue stays 0.0.
        if (Error == null && ConstFlag)
        {
            // An error from this trial run is copied into the compile result as if the compiler
            // had raised it.
            var res = Computer.Run(_prog, vars);
            if (res.Error != null)
            {
                Error = res.Error;
                ErrorPos = res.ErrorPos;
                ErrorLineNum = res.ErrorLineNum;
            }
            constValue = res.DoubleValue;
        }
        // Commands is a fresh array from ToArray, so a later compile with this instance does not
        // change it.
        return new CompiledExpr
        {
            Commands = _prog.ToArray(),
            Error = Error,
            ErrorPos = ErrorPos,
            ErrorLineNum = ErrorLineNum,
            ConstFlag = ConstFlag,
            UsedSummaFlag = UsedSummaFlag,
            DependMF = DependMF,
            DependML = DependML,
            DependDF = DependDF,
            DependDL = DependDL,
            DependCT = DependCT,
            DependUser = DependUser,
            DependGed = DependGed,
            DependSed = DependSed,
            ConstValue = constValue,
        };
    }

    /// <summary>
    /// Reads the next character without skipping blanks. Example with source 'ab': from _pos 0 it
    /// sets _ch 'a', _chn 'b' and _pos 1; the next call sets _ch 'b', _chn '\0' and _pos 2; further
    /// calls leave _pos at 2 and set _ch '\r'.
    /// </summary>
    protected void GetCh()
    {
        _chn = '\0';
        if (_pos >= _source.Length)
        {
            _ch = '\r';
        }
        else
        {
            _pos++;
            _ch = _source[_pos - 1];
            if (_pos <= _source.Length - 1)
                _chn = _source[_pos];
        }
        _digit = _ch >= '0' && _ch <= '9';
        // Computed for any character; callers read it only when _digit is true.
        _digitVal = _ch - '0';
    }

    /// <summary>
    /// Skips spaces only; tabs and other whitespace are not treated as blanks.
    /// </summary>
    protected void GetNonBlank()
    {
        while (_ch == ' ')
            GetCh();
    }

    /// <summary>
    /// Steps over the current character and then over any spaces; it is the usual way to move past
    /// the last character of a token.
    /// </summary>
    protected void NextCh()
    {
        GetCh();
        GetNonBlank();
    }

    /// <summary>
    /// Sets _pos to the index of the first non-space so the following GetCh reads it. Example: '
    /// a+1' gives p 3, _pos 2 and _ch 'a'. For empty or all-space input p stays 1 and _pos 0, so
    /// _ch becomes '\r' or a space and Factor reports InvalidSymbol.
    /// </summary>
    protected void GetSource()
    {
        var p = 1;
        for (var i = 0; i < _source.Length; i++)
        {
            if (_source[i] != ' ')
            {
                p = i + 1;
                break;
            }
        }
        _pos = p - 1;
        _ch = '\0';
        _chn = '\0';
        GetCh();
    }

    /// <summary>
    /// Every emitter stamps the node with _lineNum and the current _pos, which by then is usually
    /// past the end of the token.
    /// </summary>
    protected void Append(char cmd)
    {
        _prog.Add(new CmdNode { Cmd = cmd, SrcLine = _lineNum, SrcPos = _pos });
    }

    protected void PushReal(double r)
    {
        _prog.Add(new CmdNode { Cmd = 'r', Rdb = r, SrcLine = _lineNum, SrcPos = _pos });
    }

    protected void PushLiteral(string s)
    {
        _prog.Add(new CmdNode { Cmd = 'L', Ps = s, SrcLine = _lineNum, SrcPos = _pos });
    }

    protected void PushVar(char c1, char c2)
    {
        _prog.Add(new CmdNode { Cmd = 'v', C1 = c1, C2 = c2, SrcLine = _lineNum, SrcPos = _pos });
    }

    /// <summary>
    /// Records the error at the current reader position but does not stop parsing, so each caller
    /// must check Error and return; a later call overwrites an earlier message.
    /// </summary>
    protected void CompilerError(string text)
    {
        Error = text;
        ErrorPos = _pos;
        ErrorLineNum = _lineNum;
    }

    /// <summary>
    /// Reads digits, an optional '.' and more digits, with no sign or exponent. Example '12.5': the
    /// integer loop gives 1 then 12, then dig 10 adds 5/10 for 12.5; '.5' gives 0.5 and '5.' gives
    /// 5. Digits are read with GetCh, so '1 2' stops after 1.
    /// </summary>
    protected void Constant()
    {
        var d = 0.0;
        if (_digit)
        {
            do
            {
                d = d * 10.0 + _digitVal;
                GetCh();
            } while (_digit);
        }
        if (_ch == '.')
        {
            GetCh();
            var dig = 1.0;
            if (_digit)
            {
                do
                {
                    dig *= 10.0;
                    d += _digitVal / dig;
                    GetCh();
                } while (_digit);
            }
        }
        // Trailing spaces are skipped here because the digit loops use GetCh.
        GetNonBlank();
        PushReal(d);
    }

    /// <summary>
    /// Reads text between single quotes with no escape form, so a quote cannot appear inside a
    /// literal.
    /// </summary>
    protected void Literal()
    {
        var sb = new StringBuilder();
        // Steps over the opening quote.
        GetCh();
        while (_ch != '\'' && _ch != '\r')
        {
            sb.Append(_ch);
            GetCh();
        }
        if (_ch == '\r')
        {
            CompilerError(" Должна идти '");
            return;
        }
        NextCh();
        var s = sb.ToString();
        // An empty literal '' is pushed as a single space.
        PushLiteral(s.Length == 0 ? " " : s);
    }

    /// <summary>
    /// Emits a 'v' node for a name of one or two characters starting at _ch. The second character
    /// is taken raw from _source and consumed by bumping _pos only if it is a letter or digit after
    /// UpCase; otherwise it becomes '?' and stays unread. Example 'ab+1': c1 'A', c2 'B', _pos
    /// moves past 'b' and NextCh lands on '+'; 'a+1' gives ('A','?').
    /// </summary>
    protected void Variable()
    {
        ConstFlag = false;
        var c1 = _source[_pos - 1];
        var c2 = _pos >= _source.Length ? '?' : _source[_pos];

        if (c1 == '$')
        {
            // A '$' stands for the variable pushed as ('A','@') and sets UsedSummaFlag; the
            // character after it is not consumed as part of the name.
            UsedSummaFlag = true;
            PushVar('A', '@');
        }
        else
        {
            c1 = MilezoAscii.UpCase(c1);
            c2 = MilezoAscii.UpCase(c2);
            var isNameChar = c2 is >= 'A' and <= 'Z' or >= '0' and <= '9';
            if (!isNameChar)
                c2 = '?';
            if (c2 != '?')
                _pos++;
            PushVar(c1, c2);
            // Only the pairs MF, ML, DF and DL set dependency flags.
            if (c1 == 'M')
            {
                if (c2 == 'F') DependMF = true;
                else if (c2 == 'L') DependML = true;
            }
            else if (c1 == 'D')
            {
                if (c2 == 'F') DependDF = true;
                else if (c2 == 'L') DependDL = true;
            }
        }
        // NextCh reads from the bumped _pos, so it steps over both name characters.
        NextCh();
    }

    /// <summary>
    /// Dispatches on the first character of an operand; anything else, end of input included, is
    /// InvalidSymbol.
    /// </summary>
    protected void Factor()
    {
        if (IsLetter(_ch) || _ch == '$')
        {
            Variable();
            return;
        }
        if (_digit || _ch == '.')
        {
            Constant();
            return;
        }
        if (_ch == '\'')
        {
            Literal();
            return;
        }
        if (_ch == '[')
        {
            GetAccount();
            return;
        }
        if (_ch == '~')
        {
            // ~ applies only to the next Factor and is emitted after it, e.g. ~ab*c gives v ~ v *.
            ConstFlag = false;
            NextCh();
            Factor();
            if (Error != null) return;
            Append('~');
            return;
        }
        if (_ch == '(')
        {
            // A parenthesised group also clears ConstFlag, so (1+2) is not evaluated at compile
            // time.
            ConstFlag = false;
            NextCh();
            Expression();
            if (Error != null) return;
            if (_ch != ')')
            {
                CompilerError(CloseParenExpected);
                return;
            }
            NextCh();
            return;
        }
        CompilerError(InvalidSymbol);
    }

    /// <summary>
    /// Parses Factor {op Factor} with % &amp; * / left-associative in postfix, e.g. a*b/c gives a b
    /// * c /. A leading minus negates the whole chain: -a*b gives a b * ^.
    /// </summary>
    protected void Term()
    {
        var negate = _ch == '-';
        if (negate)
            NextCh();
        Factor();
        if (Error != null) return;
        while (_ch is '%' or '&' or '*' or '/')
        {
            var c = _ch;
            NextCh();
            Factor();
            if (Error != null) return;
            Append(c);
        }
        if (negate)
            Append('^');
    }

    /// <summary>
    /// Parses Term {op Term} with + - | left-associative, so a-b+c gives a b - c +.
    /// </summary>
    protected void SimpleExpression()
    {
        Term();
        if (Error != null) return;
        while (_ch is '+' or '-' or '|')
        {
            var c = _ch;
            NextCh();
            Term();
            if (Error != null) return;
            Append(c);
        }
    }

    /// <summary>
    /// Parses at most one comparison or IN range over two SimpleExpressions, and a second
    /// comparison is not consumed. Only &lt;, = and &gt; are emitted as comparison commands, so the
    /// other forms become their complement followed by '~': a&lt;&gt;b gives a b = ~, a&lt;=b gives
    /// a b &gt; ~, and a&gt;=b gives a b &lt; ~.
    /// </summary>
    protected void Expression()
    {
        // Start of this expression's commands, the boundary MergeExpr works from.
        var exprMark = _prog.Count;
        SimpleExpression();
        if (Error != null) return;
        char opc;
        bool negate = false;

        if (_ch is '<' or '=' or '>')
        {
            // GetCh moves onto the second operator character and NextCh past it.
            if (_ch == '<' && _chn == '>')
            {
                GetCh();
                opc = '=';
                negate = true;
                NextCh();
            }
            else if (_ch == '<' && _chn == '=')
            {
                GetCh();
                opc = '>';
                negate = true;
                NextCh();
            }
            else if (_ch == '>' && _chn == '=')
            {
                GetCh();
                opc = '<';
                negate = true;
                NextCh();
            }
            else
            {
                opc = _ch;
                negate = false;
                NextCh();
            }
            SimpleExpression();
        }
        else if (MilezoAscii.UpCase(_ch) == 'I' && MilezoAscii.UpCase(_chn) == 'N')
        {
            // x IN lo..hi emits x lo hi i. The test uses _chn, so IN is recognised from the two
            // characters after the left operand; GetCh reaches 'N' and NextCh steps past it.
            GetCh();
            NextCh();
            SimpleExpression();
            if (Error != null) return;
            // At least one '.' must follow the low bound; GetCh passes it and the loop skips
            // remaining dots and blanks. With a numeric low bound such as 1..5, Constant has
            // already taken the first dot as a decimal point, so one dot is left here.
            if (_ch != '.')
            {
                CompilerError(DotDotExpected);
                return;
            }
            GetCh();
            while (_ch == '.')
                NextCh();
            SimpleExpression();
            opc = 'i';
        }
        else
        {
            // No operator follows, so only the peephole runs.
            MergeExpr(exprMark);
            return;
        }

        if (Error != null) return;
        // The operator goes after both operands, then '~' for the complemented forms.
        Append(opc);
        if (negate)
            Append('~');
        MergeExpr(exprMark);
    }

    /// <summary>post-parse peephole: свертка «переменная+константа» в одну команду</summary>
    private void MergeExpr(int exprMark)
    {
        // Folds the commands of one whole expression, from exprMark to the end, into one node when
        // they match a pattern exactly: variable + literal in either order, variable compared with
        // a number by >, < or =, or variable = literal. The two-node case catches a folded
        // variable = literal followed by ~, as from ~(ab='x'). Other shapes, such as ab>-5 with
        // its ^ node, are left unchanged.
        var seg = _prog.GetRange(exprMark, _prog.Count - exprMark);
        CmdNode? op = null;
        if (MatchOpt(seg, "vL+")) op = new CmdNode { Cmd = (char)0x86, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, String1 = seg[1].Ps };
        else if (MatchOpt(seg, "Lv+")) op = new CmdNode { Cmd = (char)0x87, Varia1C1 = seg[1].C1, Varia1C2 = seg[1].C2, String1 = seg[0].Ps };
        else if (MatchOpt(seg, "vr>")) op = new CmdNode { Cmd = (char)0xA0, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Double1 = seg[1].Rdb };
        else if (MatchOpt(seg, "vr<")) op = new CmdNode { Cmd = (char)0xA1, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Double1 = seg[1].Rdb };
        else if (MatchOpt(seg, "vr=")) op = new CmdNode { Cmd = (char)0xA2, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, Double1 = seg[1].Rdb };
        else if (MatchOpt(seg, "vL=")) op = new CmdNode { Cmd = (char)0xA3, Varia1C1 = seg[0].C1, Varia1C2 = seg[0].C2, String1 = seg[1].Ps };
        else if (seg.Count == 2 && seg[0].Cmd == (char)0xA3 && seg[1].Cmd == '~')
            op = new CmdNode { Cmd = (char)0xA4, Varia1C1 = seg[0].Varia1C1, Varia1C2 = seg[0].Varia1C2, String1 = seg[0].String1 };
        if (op != null)
        {
            op.SrcLine = _lineNum;
            op.SrcPos = _pos;
            // The matched nodes are the tail of _prog and are replaced by the single combined
            // node.
            _prog.RemoveRange(exprMark, seg.Count);
            _prog.Add(op);
        }
    }

    /// <summary>
    /// True when the segment has exactly the pattern's length and each Cmd equals the matching
    /// pattern character.
    /// </summary>
    private static bool MatchOpt(List<CmdNode> seg, string pattern)
    {
        if (seg.Count != pattern.Length) return false;
        for (var i = 0; i < pattern.Length; i++)
            if (seg[i].Cmd != pattern[i]) return false;
        return true;
    }

    protected static bool IsLetter(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z');

    /// <summary>
    /// Message for a code that NFunByName knows but GetAccount has no grammar for.
    /// </summary>
    protected static string NotPortedFunction(string code) => " Не перенесена грамматика функции [" + code;

    /// <summary>_GetAccount: грамматика [группа,счет...] и вызовы функций [xx]</summary>
    private void GetAccount()
    {
        // Entered with _ch on '['. It reads two characters as the code, the first after blanks and
        // the second raw, then picks a grammar: [:name args], [X expr,...] for a letter followed
        // by a space, [table ...], or one of the function cases below. Each successful branch
        // leaves _ch past the closing ']'.
        ConstFlag = false;
        NextCh();
        var c1 = MilezoAscii.UpCase(_ch);
        GetCh();
        // folderCh keeps the second character in its original case for the [: form.
        var folderCh = _ch;
        var c2 = MilezoAscii.UpCase(_ch);
        var code = new string(new[] { c1, c2 });
        // funCode is the key later given to PushFun; several cases replace it with a numeric
        // alias.
        var funCode = code;

        // [:name] or [:name e1,e2,...]: the name runs to the first space or ']'. Each argument is
        // followed by an 'm' node numbered from 1, then 'c' carries the name and 'D' ends the
        // form. Example [:ab 1,2] emits r m1 r m2 c(ab) D.
        if (c1 == ':')
        {
            var folder = folderCh.ToString();
            var n = 0;
            while (true)
            {
                GetCh();
                if (_ch == ' ')
                {
                    do
                    {
                        NextCh();
                        Expression();
                        if (Error != null) return;
                        n++;
                        _prog.Add(new CmdNode { Cmd = 'm', NFun = n, SrcLine = _lineNum, SrcPos = _pos });
                    } while (_ch == ',');
                    if (_ch != ']')
                    {
                        CompilerError("Должна идти \"]\"");
                        return;
                    }
                    _prog.Add(new CmdNode { Cmd = 'c', Ls = folder, SrcLine = _lineNum, SrcPos = _pos });
                    _prog.Add(new CmdNode { Cmd = 'D', SrcLine = _lineNum, SrcPos = _pos });
                    NextCh();
                    return;
                }
                if (_ch == ']')
                {
                    _prog.Add(new CmdNode { Cmd = 'c', Ls = folder, SrcLine = _lineNum, SrcPos = _pos });
                    _prog.Add(new CmdNode { Cmd = 'D', SrcLine = _lineNum, SrcPos = _pos });
                    NextCh();
                    return;
                }
                // Input ended before a space or ']'.
                if (_ch == '\r')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                folder += _ch;
            }
        }

        // [X e] emits e then '{' with C1 X; [X e1,e2,e3] emits e1 e2 } e3 }, one '}' after each
        // expression but the first.
        if (c1 is >= 'A' and <= 'Z' && c2 == ' ')
        {
            NextCh();
            Expression();
            if (Error != null) return;
            if (_ch == ',')
            {
                do
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    _prog.Add(new CmdNode { Cmd = '}', C1 = c1, SrcLine = _lineNum, SrcPos = _pos });
                } while (_ch == ',');
            }
            else
            {
                _prog.Add(new CmdNode { Cmd = '{', C1 = c1, SrcLine = _lineNum, SrcPos = _pos });
            }
            if (_ch != ']')
            {
                CompilerError("Должна идти \"]\"");
                return;
            }
            NextCh();
            return;
        }

        // [table ...] is told from the two-argument [ta ...] by the lookahead after 'A'. All
        // arguments are counted into M of the 'f' node, which is emitted under the alias 115.
        if (code == "TA" && MilezoAscii.UpCase(_chn) == 'B')
        {
            if (!MatchCode(ref code, "TABLE", ref funCode)) return;
            funCode = "115";
            NextCh();
            var tableArgPos = _prog.Count;
            var n = 0;
            while (true)
            {
                Expression();
                if (Error != null) return;
                n++;
                if (_ch != ',') break;
                NextCh();
            }
            if (_ch != ']')
            {
                CompilerError("Должна идти \"]\"");
                return;
            }
            // The subcommand is known only when the first argument's first command is a literal;
            // otherwise no per-subcommand count check applies.
            var tableCmd = _prog[tableArgPos].Cmd == 'L' ? _prog[tableArgPos].Ps ?? "" : "";
            // Rules: at least 2 arguments; OPEN and HEADER take 2 or 3, COLUMN 4 to 6, CLOSE
            // exactly 2, and any other subcommand any count from 2. Example [table 'column',a,b]
            // has n 3 and fails.
            var tableArgsInvalid = n < 2 || tableCmd.ToUpperInvariant() switch
            {
                "OPEN" or "HEADER" => n is not (2 or 3),
                "COLUMN" => n < 4 || n > 6,
                "CLOSE" => n != 2,
                _ => false,
            };
            if (tableArgsInvalid)
            {
                CompilerError(" Неправильное число аргументов функции [table]");
                return;
            }
            NextCh();
            _prog.Add(new CmdNode { Cmd = 'f', C1 = funCode[0], C2 = funCode[1], NFun = NFunByName[funCode], M = n, SrcLine = _lineNum, SrcPos = _pos });
            return;
        }

        switch (code)
        {
            // One expression argument, then ']'.
            case "CE": case "RO": case "TR": case "CH": case "VL": case "FE":
            {
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            // The optional second argument is read as pseudo-account text with no existence check;
            // when it is absent an empty pseudo-account is pushed, so both forms emit one
            // pseudo-account node.
            case "WN":
            {
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch == ',')
                {
                    NextCh();
                    GetAcc(false);
                    if (Error != null) return;
                }
                else
                {
                    PushPseudo("");
                }
                MF(ref funCode);
                return;
            }
            // Two expression arguments separated by a comma.
            case "DT": case "HZ":
            case "PS": case "TA":
            case "SF": case "PW": case "HC":
            {
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            // Three expression arguments separated by commas.
            case "IS": case "IR": case "SN": case "CP":
            {
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                // свертка [cp v,N,D] в одну команду
                if (code == "CP" && Error == null && _prog.Count >= 4)
                {
                    // The v r r f(41) shape arises when the arguments are a variable and two
                    // number literals. Example [cp ab,10,2]: the four nodes become one holding AB
                    // with Int1 10 and Int2 2, both rounded by PasOps.Round. Any other argument
                    // shape keeps the plain call.
                    var i = _prog.Count - 4;
                    if (_prog[i].Cmd == 'v' && _prog[i + 1].Cmd == 'r' && _prog[i + 2].Cmd == 'r' &&
                        _prog[i + 3].Cmd == 'f' && _prog[i + 3].NFun == 41)
                    {
                        var folded = new CmdNode { Cmd = (char)0x88, Varia1C1 = _prog[i].C1, Varia1C2 = _prog[i].C2,
                            Int1 = (int)PasOps.Round(_prog[i + 1].Rdb),
                            Int2 = (int)PasOps.Round(_prog[i + 2].Rdb),
                            SrcLine = _lineNum, SrcPos = _pos };
                        _prog.RemoveRange(i, 4);
                        _prog.Add(folded);
                    }
                }
                return;
            }
            // A single account argument, checked against Accounts.
            case "NA": case "N1": case "N2": case "AA": case "AS":
            case "PA": case "IA":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            case "IY":
            {
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            // [im ...] leaves the switch for the generic list grammar that follows it.
            case "IM":
                break;
            // An account plus one optional expression.
            case "EK": case "ED": case "EA":
            case "BK": case "BD": case "BA":
            case "NP":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                MF(ref funCode);
                return;
            }
            // An account, then optionally two more expressions; a lone second expression without a
            // third is an error.
            case "OK": case "OD":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ',')
                    {
                        CompilerError("Должна идти \",\"");
                        return;
                    }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                MF(ref funCode);
                return;
            }
            // Two accounts, then optionally a pair of expressions.
            case "OP":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ',')
                    {
                        CompilerError("Должна идти \",\"");
                        return;
                    }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                MF(ref funCode);
                return;
            }
            // Two account arguments.
            case "MP": case "AP":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            // A single account argument.
            case "AK": case "AD": case "MK": case "MD":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            // An account and up to two optional expressions.
            case "BP": case "EP":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                MF(ref funCode);
                return;
            }
            // An account and one required expression.
            case "SA":
            {
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            case "TY":
            {
                // Names longer than two letters are spelled out with MatchCode and emitted under a
                // numeric alias from NFunByName; TY, WI and DO work this way.
                if (!MatchCode(ref code, "TYPE", ref funCode)) return;
                funCode = "64";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            case "WI":
            {
                if (!MatchCode(ref code, "WIN", ref funCode)) return;
                funCode = "113";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            case "DO":
            {
                if (!MatchCode(ref code, "DOS", ref funCode)) return;
                funCode = "114";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            }
            case "US":
                // DependUser is set before the spelling is checked, so it stays set even when the
                // name then fails; DependCT below is set the same way.
                DependUser = true;
                if (!MatchCode(ref code, "USER", ref funCode)) return;
                funCode = "79";
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            case "CT":
                DependCT = true;
                // For CT, UF, JF and TF the full name is the two-letter code itself, so MatchCode
                // reads nothing more.
                if (!MatchCode(ref code, "CT", ref funCode)) return;
                funCode = "82";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "UF":
                if (!MatchCode(ref code, "UF", ref funCode)) return;
                funCode = "98";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "JF":
                if (!MatchCode(ref code, "JF", ref funCode)) return;
                funCode = "96";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "TF":
                if (!MatchCode(ref code, "TF", ref funCode)) return;
                funCode = "TF";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "UN":
                if (!MatchCode(ref code, "UNICFILE", ref funCode)) return;
                funCode = "UN";
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            // No arguments: only ']' may follow.
            case "TM": case "CO": case "RE": case "F1": case "F2": case "HA":
            {
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            }
            case "SU":
                if (!MatchCode(ref code, "SUCCESS", ref funCode)) return;
                funCode = "65";
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            case "FA":
                // [fact_m], [fact_d] and [fact_y] map to the aliases 67, 68 and 66; any other
                // letter after FACT_ is an unknown function.
                if (!MatchCode(ref code, "FACT_", ref funCode)) return;
                GetCh();
                funCode = MilezoAscii.UpCase(_ch) switch { 'M' => "67", 'D' => "68", 'Y' => "66", _ => "" };
                if (funCode == "")
                {
                    CompilerError(UnknownFunction);
                    return;
                }
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            case "FO":
                if (!MatchCode(ref code, "FOUND", ref funCode)) return;
                funCode = "81";
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            case "PL":
            {
                // [plus acc,e1,e2] emits acc e1 f(86) e2 f(63); the alias-86 call is placed
                // between the second and third arguments.
                if (!MatchCode(ref code, "PLUS", ref funCode)) return;
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                PushFun("86");
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun("63");
                return;
            }
            case "SE":
            {
                // The third letter selects SED (e1 f86 e2 f87) or SET (acc e1 f86 e2 f61).
                GetCh();
                code += MilezoAscii.UpCase(_ch);
                if (code == "SED")
                {
                    DependSed = true;
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    PushFun("86");
                    if (_ch != ',')
                    {
                        CompilerError("Должна идти \",\"");
                        return;
                    }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ']')
                    {
                        CompilerError("Должна идти \"]\"");
                        return;
                    }
                    NextCh();
                    PushFun("87");
                    return;
                }
                if (code != "SET")
                {
                    CompilerError(UnknownFunction);
                    return;
                }
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                PushFun("86");
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun("61");
                return;
            }
            case "GE":
            {
                // The third letter selects GED (e f86 f88) or GET (acc e f86, up to two optional
                // expressions, then f62).
                GetCh();
                code += MilezoAscii.UpCase(_ch);
                if (code == "GED")
                {
                    DependGed = true;
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    PushFun("86");
                    if (_ch != ']')
                    {
                        CompilerError("Должна идти \"]\"");
                        return;
                    }
                    NextCh();
                    PushFun("88");
                    return;
                }
                if (code != "GET")
                {
                    CompilerError(UnknownFunction);
                    return;
                }
                NextCh();
                GetAcc(true);
                if (Error != null) return;
                if (_ch != ',')
                {
                    CompilerError("Должна идти \",\"");
                    return;
                }
                NextCh();
                Expression();
                if (Error != null) return;
                PushFun("86");
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                if (_ch == ',')
                {
                    NextCh();
                    Expression();
                    if (Error != null) return;
                }
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun("62");
                return;
            }
            case "EX":
            {
                NextCh();
                // [ex acc] emits a marker node before the account. Error is cleared after GetAcc,
                // so a missing or rejected account does not stop this form from compiling.
                _prog.Add(new CmdNode { Cmd = (char)0xBA, SrcLine = _lineNum, SrcPos = _pos });
                GetAcc(true);
                Error = null;
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(code);
                return;
            }
            case "DA": case "DW":
            {
                NextCh();
                // Empty brackets push 0 and the three-argument form pushes 3 before the call, so
                // the count travels as a number node. Example [da] gives r0 f; [da d,m,y] gives d
                // m y r3 f.
                if (_ch == ']')
                {
                    _prog.Add(new CmdNode { Cmd = 'r', Rdb = 0.0, SrcLine = _lineNum, SrcPos = _pos });
                }
                else
                {
                    Expression();
                    if (Error != null) return;
                    if (_ch != ',')
                    {
                        CompilerError("Должна идти \",\"");
                        return;
                    }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ',')
                    {
                        CompilerError("Должна идти \",\"");
                        return;
                    }
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    if (_ch != ']')
                    {
                        CompilerError("Должна идти \"]\"");
                        return;
                    }
                    _prog.Add(new CmdNode { Cmd = 'r', Rdb = 3.0, SrcLine = _lineNum, SrcPos = _pos });
                }
                NextCh();
                PushFun(funCode);
                return;
            }
            case "AB":
                // ABS and SQRT keep the two-letter key as funCode, because MatchCode extends only
                // code.
                if (!MatchCode(ref code, "ABS", ref funCode)) return;
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "SQ":
                if (!MatchCode(ref code, "SQRT", ref funCode)) return;
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "AN":
                // ANTIDA, LENGTH, INTSN and DIR are spelled out, then emitted under their numeric
                // aliases.
                if (!MatchCode(ref code, "ANTIDA", ref funCode)) return;
                funCode = "85";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "LE":
                if (!MatchCode(ref code, "LENGTH", ref funCode)) return;
                funCode = "84";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "IN":
                if (!MatchCode(ref code, "INTSN", ref funCode)) return;
                funCode = "83";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "DI":
                if (!MatchCode(ref code, "DIR", ref funCode)) return;
                funCode = "93";
                NextCh();
                Expression();
                if (Error != null) return;
                MF(ref funCode);
                return;
            case "ST":
            {
                // The third letter selects STRIP or STAMP before the rest of the name is spelled
                // out.
                GetCh();
                code += MilezoAscii.UpCase(_ch);
                if (code == "STR")
                {
                    if (!MatchCode(ref code, "STRIP", ref funCode)) return;
                    funCode = "91";
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    MF(ref funCode);
                    return;
                }
                if (code == "STA")
                {
                    if (!MatchCode(ref code, "STAMP", ref funCode)) return;
                    funCode = "90";
                    NextCh();
                    Expression();
                    if (Error != null) return;
                    MF(ref funCode);
                    return;
                }
                CompilerError(UnknownFunction);
                return;
            }
            case "VE":
                if (!MatchCode(ref code, "VER", ref funCode)) return;
                funCode = "92";
                NextCh();
                if (_ch != ']')
                {
                    CompilerError("Должна идти \"]\"");
                    return;
                }
                NextCh();
                PushFun(funCode);
                return;
            default:
                // Known codes with no grammar here get a distinct message naming the code.
                if (NFunByName.ContainsKey(code))
                    CompilerError(NotPortedFunction(code));
                else
                    CompilerError(UnknownFunction);
                return;
        }

        // Generic list form, reached only from [im ...]: the first expression, then a loop that
        // steps over the character after each expression and parses another. argCount counts only
        // the loop's expressions, so [im a,b] yields a b r1 f.
        NextCh();
        Expression();
        if (Error != null) return;
        var argCount = 0;
        do
        {
            argCount++;
            NextCh();
            Expression();
            if (Error != null) return;
            if (_ch is not (',' or ']'))
            {
                CompilerError("Должна идти \",\" или \"]\"");
                return;
            }
        } while (_ch != ']');
        NextCh();
        // The count is pushed as a number node before the call, as in [da].
        _prog.Add(new CmdNode { Cmd = 'r', Rdb = argCount, SrcLine = _lineNum, SrcPos = _pos });
        PushFun(code);
        return;
    }

    private void PushFun(string code)
    {
        // C1 and C2 are the first two characters of the key, so the alias 115 gives '1','1';
        // KeyNotFoundException is thrown when code is not in NFunByName.
        _prog.Add(new CmdNode { Cmd = 'f', C1 = code[0], C2 = code[1], NFun = NFunByName[code], SrcLine = _lineNum, SrcPos = _pos });
    }

    private void GetAcc(bool real)
    {
        // Reads account text up to a space, comma, ']' or end of input, then skips blanks. With
        // real set it goes through PushAcnt and is checked; otherwise it is pushed as a
        // pseudo-account with no check.
        var accStr = "";
        while (_ch != ' ' && _ch != ',' && _ch != ']' && _ch != '\r')
        {
            accStr += _ch;
            GetCh();
        }
        if (_ch == ' ')
            NextCh();
        if (real)
            PushAcnt(accStr);
        else
            PushPseudo(accStr);

        // Only the first 10 characters are looked up. On failure ErrorPos is moved back by the
        // text's length toward the account's start, e.g. _pos 12 and a 5-character account give 7.
        if (real && !ExistAcntNonStrict(accStr.Length > 10 ? accStr.Substring(0, 10) : accStr))
        {
            CompilerError(" Счет " + accStr + " отсутствует");
            ErrorPos -= accStr.Length;
        }
    }

    private void PushAcnt(string acc)
    {
        // Chooses the node by the text: '#' alone, the three $ forms, @ and * each have their own
        // command, other $ texts are an error, and everything else, empty text included, is a
        // plain 'a' account node.
        if (acc == "#")
        {
            _prog.Add(new CmdNode { Cmd = (char)0xB4, SrcLine = _lineNum, SrcPos = _pos });
            return;
        }
        if (acc.Length > 0 && acc[0] == '$')
        {
            if (acc == "$D" || acc == "$K" || acc == "$P")
                _prog.Add(new CmdNode { Cmd = (char)0xB6, Ls = acc, SrcLine = _lineNum, SrcPos = _pos });
            else
                CompilerError("Нет такого счета: \"" + acc + "\"");
            return;
        }
        if (acc.Length > 0 && acc[0] == '@')
        {
            _prog.Add(new CmdNode { Cmd = (char)0xB7, Ls = acc, SrcLine = _lineNum, SrcPos = _pos });
            return;
        }
        if (acc.Length > 0 && acc[0] == '*')
        {
            _prog.Add(new CmdNode { Cmd = (char)0xB5, Ls = acc, SrcLine = _lineNum, SrcPos = _pos });
            return;
        }
        _prog.Add(new CmdNode { Cmd = 'a', Ls = acc, SrcLine = _lineNum, SrcPos = _pos });
    }

    private void PushPseudo(string acc)
    {
        _prog.Add(new CmdNode { Cmd = (char)0xB9, Ls = acc, SrcLine = _lineNum, SrcPos = _pos });
    }

    private bool ExistAcntNonStrict(string s)
    {
        // Lenient existence test: #, $D, $K, $P and any * text pass without lookup, and empty text
        // fails. @name passes only if name is found and has children; anything else must be found
        // in Accounts. With Accounts null the lookups give null, so the text counts as missing.
        if (s == "#" || s == "$D" || s == "$K" || s == "$P")
            return true;
        if (s.Length == 0)
            return false;
        if (s[0] == '*')
            return true;
        if (s[0] == '@')
        {
            var node = Accounts?.Find(s.Substring(1));
            return node != null && node.Children.Count > 0;
        }
        return Accounts?.Find(s) != null;
    }

    private void MF(ref string funCode)
    {
        // Ends a one-call form: it requires ']', steps past it and emits the call, and does
        // nothing once an error is already set.
        if (Error != null) return;
        if (_ch != ']')
        {
            CompilerError("Должна идти \"]\"");
            return;
        }
        NextCh();
        PushFun(funCode);
    }

    private bool MatchCode(ref string fc, string full, ref string funCode)
    {
        // Reads further characters, uppercased, until fc is as long as full, and fails as soon as
        // fc stops being a prefix of full. Example: code US with full USER reads 'E' then 'R',
        // while USX fails on the third character. On success _ch sits on the name's last letter,
        // so callers then call NextCh.
        while (fc.Length < full.Length)
        {
            GetCh();
            fc += MilezoAscii.UpCase(_ch);
            if (fc != full.Substring(0, fc.Length))
            {
                CompilerError(UnknownFunction);
                return false;
            }
        }
        return true;
    }
}
