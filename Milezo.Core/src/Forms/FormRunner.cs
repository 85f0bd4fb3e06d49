/*
 * Finds a form's menu entry, compiles its program or reuses the cached one, links it with the
 * FIRST.RPT prelude and the LIBRARY.RPT segment, and runs the combined command list in a new
 * Computer. Compile failures come back as "E-26" lines and runtime errors as "E-27" lines. Form
 * programs are cached per Fn in _programs. The prelude and library are compiled on first use and
 * kept for the instance's lifetime. When Accounting is set, it is shared state: each run switches
 * its month to the request's month and restores it afterwards.
 */
using Milezo.Core.Accounting;
using Milezo.Core.Box;
using Milezo.Core.CompUnit;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using System.Globalization;

namespace Milezo.Core.Forms;

/// <summary>
/// Shared form-execution plumbing for the directives that run client forms. Owns the
/// FIRST.RPT/LIBRARY.RPT prelude programs, the per-form program cache, and runs a parsed program through the
/// Computer with the right query answers/context.
/// </summary>
public sealed class FormRunner
{
    // Russian literals as escapes.
    private const string FormNotLoaded1 = "\u0424\u043ep\u043c\u0430 ";
    /// <summary>
    /// Each message is built by joining its two halves around the display name, e.g. FormNotLoaded1
    /// + "SALES" + FormNotLoaded2.
    /// </summary>
    private const string FormNotLoaded2 = " \u043e\u0442\u0441\u0443\u0442\u0441\u0442\u0432\u043e\u0432\u0430\u043b\u0430 \u043fp\u0438 \u0437\u0430\u0433p\u0443\u0437\u043a\u0435 \u0441\u0435p\u0432\u0435p\u0430";
    private const string FormHadErrors1 = "\u0424\u043ep\u043c\u0430 ";
    private const string FormHadErrors2 = " \u0441\u043e\u0434\u0435p\u0436\u0430\u043b\u0430 \u043e\u0448\u0438\u0431\u043a\u0438 \u0438 \u043d\u0435 \u0431\u044b\u043b\u0430 \u0437\u0430\u0433p\u0443\u0436\u0435\u043d\u0430 \u0441\u0435p\u0432\u0435p\u043e\u043c";

    /// <summary>
    /// File paths are built by plain concatenation (workDirName + "FIRST.RPT"), so this value must
    /// already end with a directory separator.
    /// </summary>
    private readonly string _workDirName;
    private readonly AccountTree _accounts;
    private readonly string _boxName;
    /// <summary>
    /// The cache is keyed by the menu entry's own Fn with ordinal, case-sensitive comparison; Run
    /// looks entries up with MilezoAscii.EqStrLat but always caches under entry.Fn.
    /// </summary>
    private readonly Dictionary<string, FormProgram> _programs = new Dictionary<string, FormProgram>(StringComparer.Ordinal);
    /// <summary>
    /// A null here means "not compiled yet" and also "file absent", so while FIRST.RPT or
    /// LIBRARY.RPT is missing, the File.Exists check is repeated on every call.
    /// </summary>
    private FormProgram? _first;
    private FormProgram? _library;

    public FormRunner(string workDirName, AccountTree accounts, string boxName)
    {
        _workDirName = workDirName;
        _accounts = accounts;
        _boxName = boxName;
    }

    /// <summary>
    /// These hooks are copied onto each Computer when a run starts. Accounting also supplies Facts
    /// to the compiler, so programs cached before it was set were compiled with null facts.
    /// </summary>
    public AccountingRuntime? Accounting { get; set; }
    public Func<string, double>? UsersToExtrd { get; set; }
    public Func<string, double>? RulesToExtrd { get; set; }
    public Func<string, string>? JournalQuery { get; set; }

    /// <summary>Run the form named <paramref name="formName"/> using the supplied answers.</summary>
    public FormRunResult Run(
        string formName,
        IReadOnlyList<FormBodyEntry> body,
        IReadOnlyList<string> answers,
        int forMF, int forML, int forDF, int forDL,
        bool commaNumbersMode, bool fullAccuracyMode,
        int trueMonth, int trueDay, int year, ServerClock clock, string user = "",
        string? formNameRaw = null,
        IReadOnlyDictionary<string, string>? requestContext = null,
        string? serverFilter1 = null, string? serverFilter2 = null)
    {
        // The display name is used only in error messages; formNameRaw keeps the caller's spelling
        // when it is given.
        string display = formNameRaw ?? formName;
        // The form list entry is found by the Fn carried in the request.
        FormBodyEntry? entry = null;
        // Linear scan; if several entries match, the first one wins.
        foreach (FormBodyEntry e in body)
        {
            if (MilezoAscii.EqStrLat(e.Fn, formName)) { entry = e; break; }
        }
        if (entry is null)
        {
            return new FormRunResult(new List<string>
            {
                "E-26: " + FormNotLoaded1 + display + FormNotLoaded2
            }, null);
        }
        // An entry whose Re equals 3.0 is refused before any compilation, with the same message as
        // a form that failed to compile.
        if (entry.Re == 3.0)
        {
            return new FormRunResult(new List<string>
            {
                "E-26: " + FormHadErrors1 + display + FormHadErrors2
            }, null);
        }

        // Failed compilations are cached too, so a form with errors keeps returning this message
        // until RecompileForms replaces its cache entry.
        FormProgram program = GetProgram(entry.Fn);
        if (program.Error is not null)
        {
            return new FormRunResult(new List<string> { "E-26: " + FormHadErrors1 + display + FormHadErrors2 }, null);
        }

        // A prelude or library that failed to compile is left out of the link without any message.
        IReadOnlyList<CmdNode> linked = LinkWithFirst(program.Commands, FirstProgram(), LibraryProgram());
        return RunCommands(linked, answers, forMF, forML, forDF, forDL, commaNumbersMode, fullAccuracyMode,
            trueMonth, trueDay, year, clock, user, requestContext, serverFilter1, serverFilter2);
    }

    /// <summary>Compile and run a .RPT file by path, with FIRST.RPT/LIBRARY.RPT prelude.</summary>
    public FormRunResult RunFromFile(
        string path, IReadOnlyList<string> answers,
        int forMF, int forML, int forDF, int forDL,
        bool commaNumbersMode, bool fullAccuracyMode,
        int trueMonth, int trueDay, int year, ServerClock clock, string user = "",
        IReadOnlyDictionary<string, string>? requestContext = null,
        string? serverFilter1 = null, string? serverFilter2 = null)
    {
        // This bypasses the _programs cache, so the file is compiled again on every call.
        FormProgram program = FormCompiler.CompileFile(path, _accounts, false, 0, Accounting?.Facts);
        if (program.Error is not null)
        {
            // Example: ErrorLineNum 12, ErrorPos 5 and Error "bad token" give "E-26: 12:5 bad
            // token"; if Error already starts with a space, no second space is added.
            string err = program.ErrorLineNum.ToString(CultureInfo.InvariantCulture) + ":" +
                         program.ErrorPos.ToString(CultureInfo.InvariantCulture) +
                         (program.Error.Length > 0 && program.Error[0] == ' ' ? program.Error : " " + program.Error);
            return new FormRunResult(new List<string> { "E-26: " + err }, null);
        }

        IReadOnlyList<CmdNode> linked = LinkWithFirst(program.Commands, FirstProgram(), LibraryProgram());
        return RunCommands(linked, answers, forMF, forML, forDF, forDL, commaNumbersMode, fullAccuracyMode,
            trueMonth, trueDay, year, clock, user, requestContext, serverFilter1, serverFilter2);
    }

    private FormRunResult RunCommands(
        IReadOnlyList<CmdNode> commands, IReadOnlyList<string> answers,
        int forMF, int forML, int forDF, int forDL,
        bool commaNumbersMode, bool fullAccuracyMode,
        int trueMonth, int trueDay, int year, ServerClock clock, string user,
        IReadOnlyDictionary<string, string>? requestContext,
        string? serverFilter1, string? serverFilter2)
    {
        // A new VarBlock and Computer are created for each run, so variables never carry over
        // between requests; only Accounting and the hooks are shared.
        VarBlock vars = new VarBlock();
        vars.InitForRun(forMF, forML, forDF, forDL, trueMonth, trueDay, year, clock);
        // InputAllowed is false only when requestContext holds a non-blank "$$TISIG" value. A null
        // context, a missing key or a blank value all allow input.
        Computer computer = new Computer(vars)
        {
            CommaNumbersMode = commaNumbersMode,
            FullAccuracyMode = fullAccuracyMode,
            Accounts = _accounts,
            Accounting = Accounting,
            UsersToExtrd = UsersToExtrd,
            RulesToExtrd = RulesToExtrd,
            JournalQuery = JournalQuery,
            WorkDirName = _workDirName,
            BoxName = _boxName,
            Clock = clock,
            UserName = user,
            RequestContext = requestContext,
            ServerFilter1 = serverFilter1 ?? "",
            ServerFilter2 = serverFilter2 ?? "",
            InputAllowed = requestContext == null
                || !requestContext.TryGetValue("$$TISIG", out string? tisig)
                || string.IsNullOrWhiteSpace(tisig),
        };
        // CurrentMonth is switched to the request's trueMonth for the run and restored afterwards.
        // ReadOnly is set to false and is not restored.
        int savedMonth = 0;
        if (Accounting is not null)
        {
            Accounting.ReadOnly = false;
            savedMonth = Accounting.CurrentMonth;
            Accounting.CurrentMonth = trueMonth;
        }
        // The caller's answers are appended to the Computer's Answers list before the run starts.
        computer.Answers.AddRange(answers);
        ComputerResult result = computer.Run(commands);
        if (Accounting is not null) Accounting.CurrentMonth = savedMonth;

        // Completed lines are copied into the result. An unterminated current line is returned
        // separately as Trailing, and Trailing is null when that line is empty.
        List<string> lines = new List<string>(computer.Lines);
        string? trailing = computer.CurrentLine.Length > 0 ? computer.CurrentLine : null;
        if (result.Error is not null)
        {
            // Errors starting with "Q-" pass through unchanged; any other error is prefixed, e.g.
            // "division by zero" becomes "E-27: division by zero".
            string prefixed = result.Error.StartsWith("Q-", StringComparison.Ordinal) ? result.Error : "E-27: " + result.Error;
            lines.Add(prefixed);
        }
        return new FormRunResult(lines, trailing);
    }

    private FormProgram? FirstProgram()
    {
        if (_first is not null) return _first;
        _first = CompileFirstProgram(_workDirName, _accounts, Accounting?.Facts);
        return _first;
    }

    private FormProgram GetProgram(string fn)
    {
        if (!_programs.TryGetValue(fn, out FormProgram? program))
        {
            // The .RPT path is the work directory followed by FormBody.RptExt(fn). The result is
            // cached whether or not compilation succeeded.
            program = FormCompiler.CompileFile(_workDirName + FormBody.RptExt(fn), _accounts, false, 0, Accounting?.Facts);
            _programs.Add(fn, program);
        }
        return program;
    }

    /// <summary>Recompute DependXXX flags for every body entry (server startup).</summary>
    public void EnsureDepends(IReadOnlyList<FormBodyEntry> body)
    {
        // Each Dep flag is true if either the form or the FIRST prelude sets it, because Run links
        // the prelude into every form.
        FormProgram? first = FirstProgram();
        foreach (FormBodyEntry entry in body)
        {
            // Entries whose Fn is "" or a single space are skipped. When a form's .RPT file is
            // missing, only the prelude's flags apply and nothing is cached.
            if (entry.Fn is "" or " ") continue;
            string path = _workDirName + FormBody.RptExt(entry.Fn);
            FormProgram? program = File.Exists(path) ? GetProgram(entry.Fn) : null;
            entry.DepGed = program?.DependGed == true || first?.DependGed == true;
            entry.DepSed = program?.DependSed == true || first?.DependSed == true;
            entry.DepCT = program?.DependCT == true || first?.DependCT == true;
            entry.DepUser = program?.DependUser == true || first?.DependUser == true;
            entry.DepMF = program?.DependMF == true || first?.DependMF == true;
            entry.DepDF = program?.DependDF == true || first?.DependDF == true;
            entry.DepDL = program?.DependDL == true || first?.DependDL == true;
            entry.DepML = program?.DependML == true || first?.DependML == true;
        }
    }

    /// <summary>Recompile all forms as server startup does after reading the menu.</summary>
    public void RecompileForms(List<FormBodyEntry> body, List<string> result)
    {
        // RecompileMenu calls this callback once per entry with that entry's path. The indexer
        // assignment overwrites any stale cached program. _first is not recompiled here.
        FormBody.RecompileMenu(_workDirName, body, (entry, path) =>
        {
            FormProgram program = FormCompiler.CompileFile(path, _accounts, false, 0, Accounting?.Facts);
            _programs[entry.Fn] = program;
            FormProgram? first = FirstProgram();
            entry.DepGed = program.DependGed || (first?.DependGed ?? false);
            entry.DepSed = program.DependSed || (first?.DependSed ?? false);
            entry.DepCT = program.DependCT || (first?.DependCT ?? false);
            entry.DepUser = program.DependUser || (first?.DependUser ?? false);
            entry.DepMF = program.DependMF || (first?.DependMF ?? false);
            entry.DepDF = program.DependDF || (first?.DependDF ?? false);
            entry.DepDL = program.DependDL || (first?.DependDL ?? false);
            entry.DepML = program.DependML || (first?.DependML ?? false);
            return program;
        }, result);
    }

    private FormProgram? LibraryProgram()
    {
        if (_library is not null) return _library;
        _library = CompileLibraryProgram(_workDirName, _accounts, Accounting?.Facts);
        return _library;
    }

    /// <summary>Compile FIRST.RPT prelude; null when absent.</summary>
    public static FormProgram? CompileFirstProgram(string workDirName, AccountTree accounts, FactsStore? factsProto = null)
    {
        // Returns null when the file is absent. On a compile error, the failed program itself is
        // returned, and LinkWithFirst then skips it.
        string path = workDirName + "FIRST.RPT";
        if (!File.Exists(path)) return null;      // absent → no prelude.
        // FIRST is a function the query entry calls per request: RETURN returns from it, not the whole chain.
        FormProgram program = FormCompiler.CompileFile(path, accounts, true, 9000, factsProto);
        if (program.Error is not null) return program;
        // The prelude is wrapped as an 'x' node, a ':' node labelled " _FIRST_ ", the prelude
        // commands, and a closing 'u' node. LinkWithFirst emits a 'c' node carrying the same "
        // _FIRST_ " string, so the two strings must stay identical.
        List<CmdNode> cmds = new List<CmdNode>
        {
            new CmdNode { Cmd = 'x' },
            new CmdNode { Cmd = ':', Ls = " _FIRST_ " },
        };
        cmds.AddRange(program.Commands);
        cmds.Add(new CmdNode { Cmd = 'u' });
        // The wrapped program is built fresh, so each Depend flag is copied explicitly; otherwise
        // EnsureDepends and RecompileForms would see only default values.
        return new FormProgram
        {
            Commands = cmds,
            DependMF = program.DependMF, DependML = program.DependML,
            DependDF = program.DependDF, DependDL = program.DependDL,
            DependCT = program.DependCT, DependUser = program.DependUser,
            DependGed = program.DependGed, DependSed = program.DependSed,
        };
    }

    /// <summary>
    /// Link order example: form [A, B] with prelude P and library L gives [c " _FIRST_ ", A, B, x,
    /// :, P…, u, x, L…]. Without a usable prelude, the form commands come first, followed by the
    /// library.
    /// </summary>
    public static List<CmdNode> LinkWithFirst(
        IReadOnlyList<CmdNode> prog, FormProgram? first, FormProgram? library = null)
    {
        List<CmdNode> result = new List<CmdNode>();
        if (first is not null && first.Error is null)
        {
            result.Add(new CmdNode { Cmd = 'c', Ls = " _FIRST_ " });
            result.AddRange(prog);
            result.AddRange(first.Commands);
        }
        else
        {
            result.AddRange(prog);
        }
        if (library is not null && library.Error is null)
        {
            result.AddRange(library.Commands);
        }
        return result;
    }

    /// <summary>Concatenate a form program with LIBRARY.RPT behind it.</summary>
    public static List<CmdNode> LinkWithLibrary(IReadOnlyList<CmdNode> prog, FormProgram? library)
    {
        // Same as LinkWithFirst but without the prelude; a failed library is skipped.
        List<CmdNode> result = new List<CmdNode>();
        result.AddRange(prog);
        if (library is not null && library.Error is null)
        {
            result.AddRange(library.Commands);
        }
        return result;
    }

    /// <summary>Compile LIBRARY.RPT into the segment linked behind a program; null when absent.</summary>
    public static FormProgram? CompileLibraryProgram(string workDirName, AccountTree accounts, FactsStore? factsProto = null)
    {
        string path = workDirName + "LIBRARY.RPT";
        if (!File.Exists(path)) return null;
        // LIBRARY is the library of programs run from the main program: confine RETURN to it (hard wall at function level).
        List<string> paths = new List<string> { path };
        paths.AddRange(Directory.GetFiles(workDirName, "*.lib", FileMasks.AnyCase));
        // All files compile as one program, so an error in any of them fails the whole library,
        // and linking then leaves the library out.
        FormProgram program = FormCompiler.CompileFiles(paths, accounts, false, 18000, factsProto);
        if (program.Error is not null) return program;
        // Only the commands are kept, behind a leading 'x' node. The library's Depend flags are
        // not carried over, so they never reach the entry flags set by EnsureDepends or
        // RecompileForms.
        List<CmdNode> cmds = new List<CmdNode> { new CmdNode { Cmd = 'x' } };
        cmds.AddRange(program.Commands);
        return new FormProgram { Commands = cmds };
    }
}
