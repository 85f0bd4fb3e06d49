namespace Milezo.Core.Accounting;

using Milezo.Core.Box;
using Milezo.Core.CompUnit;
using Milezo.Core.Journal;
using Milezo.Core.Records;
using Milezo.Core.Trees;
using System.IO;
using static Milezo.Core.Box.TxaDirectories;

/* BalanceEngine — the accounting apply engine: Rebuild walks the journal
   month by month, EvalOperation matches an operation's kind over the rules
   tree and posts debits/credits; loop branches replay for every subaccount
   of the named account; ChCas does the sentinel / question / loop / label
   matching.

   A group's program (CasGroupInfo.Prog) either scales the operation sum by
   a constant or is run as a read-only computer program whose value (or the
   A@ variable, for Dollar groups) replaces the sum. Break / Continue groups
   are evaluated as programs too.
   Document groups (CasGroupInfo.ODocument) run the group program once in
   document-output mode. The document file is dir\TXA\<month dir>\<m><key>;
   a changed comment time writes <name>.TMP (new time line + 40 '*' + the old
   time line and the existing <name>.TXA as history, then the existing .DES
   lines after its first), rotates it to <name>.DES and re-creates
   <name>.TXA; an unchanged comment time leaves the files untouched.
*/

public sealed class BalanceEngine
{
    public AccountingRuntime Runtime { get; }
    public string? ErrorText { get; private set; }
    public bool DsOk => ErrorText == null;
    public int LastErrorMonth { get; private set; }
    public long LastErrorRecord { get; private set; }
    public static bool FreeAtFlag { get; set; } = true;

    private readonly AccountTree _accounts;
    private readonly JournalDatabase _journal;
    private readonly CasNode _casRoot;
    private readonly VarBlock _vars = new();
    private readonly int _trueMonth;
    private readonly int _trueDay;
    private bool _beforeDayStored;
    private CasNode _cas;
    private string _loopName = "";
    private int _loopIdx;
    private int _nextKindEntry;

    public BalanceEngine(AccountTree accounts, JournalDatabase journal, CasNode rulesRoot,
        AccountingRuntime runtime, int trueMonth = 12, int trueDay = 31, ServerClock? clock = null)
    {
        _accounts = accounts;
        _journal = journal;
        _casRoot = rulesRoot;
        Runtime = runtime;
        _trueMonth = trueMonth;
        _trueDay = trueDay;
        var today = (clock ?? ServerClock.System).Today;
        _vars.Set('Y', 'R', today.Year, "");
        _vars.Set('M', 'R', today.Month, "");
        _vars.Set('D', 'R', today.Day, "");
        _vars.Set('W', 'R', (int)today.DayOfWeek, "");
    }

    /* ---- the monthly ledger rebuild ------------------------------------ */
    public void Rebuild(int startMonth = 1, Action<int, long, long>? progress = null)
    {
        ErrorText = null;
        _vars.Set('Y', 'C', _journal.Year, "");
        Runtime.Facts.CurrentYear = _journal.Year;

        if (startMonth <= 1)
        {
            foreach (var a in _accounts.Preorder())
            {
                var r = a.Record;
                // Setting bits 1..12 (mask 0x1FFE) marks every month's debit, credit and parameter
                // as zero before a rebuild from January; bit 0 and bits 13..15 keep their values.
                r.ZeroD = (ushort)(r.ZeroD | 0x1FFE);
                r.ZeroC = (ushort)(r.ZeroC | 0x1FFE);
                for (int x = 1; x <= AcntRestRecord.ParamLimit; x++) r.SetZeroP(x, (ushort)(r.GetZeroP(x) | 0x1FFE));
                r.M_OD = 0; r.M_OK = 0;
                r.MC = 1;
            }
            Runtime.Cross.Clear();
            Runtime.Facts.ClearYear(_journal.Year);
        }
        else
        {
            Runtime.Facts.ClearFrom(_journal.Year, startMonth, 1);
            // Turnovers of a month that is posted again are dropped, so CdcMonth neither keeps nor
            // carries them into the rest vector.
            foreach (var a in _accounts.Preorder())
                if (a.Record.MC >= startMonth) { a.Record.M_OD = 0; a.Record.M_OK = 0; }
        }
        Runtime.CurrentDoc = null;

        for (int m = 1; m <= 12; m++)
        {
            if (m < startMonth) continue;
            bool exists = _journal.MonthExists(m);
            // A journal file for a month after the true month is fatal rather than an ErrorText,
            // so the whole rebuild stops.
            if (exists && m > _trueMonth)
                throw ServerFatal.Mark(new InvalidDataException(
                    " Недопустимая ситуация: есть файл будущего месяца - " + RusMonths.F[m] + " - " + JournalDatabase.Sym(_journal.Year, m)));
            // Months after the true month that have no file are not opened; their accounts keep
            // the previous month's MC and counters.
            if (exists || m <= _trueMonth)
            {
                foreach (var a in _accounts.Preorder()) CdcMonth(a, m);
                Runtime.Cross.InitCrossMonth(m);
                Runtime.Extra.ClearMonth(m);
            }
            _vars.Set('M', 'C', m, "");
            Runtime.CurrentMonth = m;
            if (exists)
            {
                int n = _journal.RecordCount(m);
                for (long i = 1; i <= n; i++)
                {
                    // Progress is reported for the first record, every 25th record and the last.
                    // With n = 60 that is i = 1, 25, 50 and 60.
                    if (progress != null && (i % 25 == 0 || i == 1 || i == n)) progress(m, i, n);
                    var doc = _journal.ReadDoc(m, i);
                    // The "before day" snapshot is taken just before the first record of the true
                    // month dated on or after the true day, so L_OD/L_OK hold only the entries
                    // earlier than that day.
                    if (!_beforeDayStored && m == _trueMonth && doc.Day >= _trueDay) StoreBeforeDay();
                    // A first operation-kind entry of "null" skips the record without evaluating
                    // it.
                    if (doc.GetCas(1).S == "null") continue;
                    EvalOperation(doc, m);
                    if (ErrorText != null)
                    {
                        Runtime.CurrentDoc = null;
                        LastErrorMonth = m;
                        LastErrorRecord = i;
                        var key = UnikeyStamp.SelectUniKey_(doc.Comment, out _);
                        // The error suffix uses the same month letter and key scheme as the
                        // document files, so month 1 gives 'A' and month 12 gives 'L'.
                        ErrorText += " (" + doc.Day + "-" + m.ToString("00") + " " + (char)(m + 64) + key + ")";
                        return;
                    }
                }
            }
            // If no such record turned up, or the true month has no file, the snapshot is taken at
            // the end of the true month so that it happens exactly once.
            if (!_beforeDayStored && m == _trueMonth) StoreBeforeDay();
        }
        Runtime.CurrentDoc = null;
    }

    /* storebeforedate: L_OD/L_OK := current M_OD/M_OK; the parameter
       values of the true month are stored as the "before day" values */
    private void StoreBeforeDay()
    {
        _beforeDayStored = true;
        foreach (var a in _accounts.Preorder())
        {
            var r = a.Record;
            r.L_OD = r.M_OD;
            r.L_OK = r.M_OK;
            var res = r.GetRest();
            for (int p = 1; p <= AcntRestRecord.ParamLimit; p++)
                res.SetParamLV(p, AccountMath.MyIn(_trueMonth, r.GetZeroP(p)) ? 0 : res.GetParamV(p, _trueMonth));
            r.SetRest(res);
        }
    }

    /* CdcMonth: a turnover carried into this month becomes
       the rest vector's entry for month MC */
    private static void CdcMonth(AccountNode node, int m)
    {
        var r = node.Record;
        // Bit m is set to mark month m as zero again before it is reposted; CdcMonth clears the
        // bit of a month only when it moves a nonzero turnover into the rest vector.
        r.ZeroD = (ushort)(r.ZeroD | (1 << m));
        r.ZeroC = (ushort)(r.ZeroC | (1 << m));
        for (int p = 1; p <= AcntRestRecord.ParamLimit; p++) r.SetZeroP(p, (ushort)(r.GetZeroP(p) | (1 << m)));
        // A record whose MC is already m keeps its M_OD/M_OK, so this runs once per account per
        // month. On its first call for month 3 after month 2, the month-2 turnover goes into rest
        // slot 2 and the counters restart at zero.
        if (r.MC != m)
        {
            if (r.M_OD != 0 || r.M_OK != 0)
            {
                var res = r.GetRest();
                int mc = r.MC;
                // An MC outside 1..12 drops the pending turnover without storing it, because the
                // counters are still zeroed below.
                if (mc >= 1 && mc <= 12)
                {
                    if (r.M_OD != 0) { r.ZeroD = (ushort)(r.ZeroD & ~(1 << mc)); res.SetDebet(mc, r.M_OD); }
                    if (r.M_OK != 0) { r.ZeroC = (ushort)(r.ZeroC & ~(1 << mc)); res.SetCredit(mc, r.M_OK); }
                    r.SetRest(res);
                }
            }
            r.M_OD = 0; r.M_OK = 0;
            r.MC = (byte)m;
        }
    }

    /* per-operation match/evaluate */
    private void EvalOperation(DocRecord doc, int month)
    {
        Runtime.CurrentDoc = doc;
        Runtime.Alfa.Clear();
        _loopName = "";
        _cas = _casRoot;
        int j = 1;
        // At most 12 kind entries are consumed here. Descent stops at a group node, or at a node
        // whose children are all groups.
        while (!LastCas(_cas))
        {
            if (j > DocRecord.CasLevels) { ErrorText = " Непpавильно указан вид опеpации"; return; }
            ChCas(doc.GetCas(j));
            if (ErrorText != null) return;
            j++;
        }
        // _nextKindEntry points at the first unused kind entry; ResolveAt reads further entries
        // from here, one per @-reference.
        _nextKindEntry = j;
        if (_loopName != "")
        {
            var loopAcc = _accounts.Find(_loopName);
            if (loopAcc == null) { ErrorText = "Ошибка: отсутствует упомянутый в ветви-цикле счет " + _loopName; return; }
            if (loopAcc.Parent != _accounts.Root) { ErrorText = "Ошибка: в ветви-цикле упомянут не счет, а субсчет " + _loopName; return; }
            if (loopAcc.Children.Count == 0)
            { ErrorText = "Ошибка: упомянутый в ветви-цикле счет " + _loopName + " не имеет субсчетов"; return; }
            // The groups are evaluated once for each direct subaccount of the loop account; '#' in
            // a debit or credit resolves to the subaccount at _loopIdx.
            for (int i1 = 0; i1 < loopAcc.Children.Count; i1++)
            {
                // Alfa substitutions are cleared for each loop pass, so an @-reference resolved in
                // one pass does not carry into the next.
                Runtime.Alfa.Clear();
                _loopIdx = i1;
                EvalGroups(doc, month);
                if (ErrorText != null) return;
            }
        }
        else
        {
            Runtime.Alfa.Clear();
            EvalGroups(doc, month);
        }
    }

    private static bool LastCas(CasNode c)
    {
        if (c.IsGroup) return true;
        foreach (var (_, ch) in c.Children) if (!ch.IsGroup) return false;
        return true;
    }

    private void ChCas(StrTypeR s)
    {
        var c = _cas;
        if (c.IsGroup) return;
        var src = s.S;
        char first = src.Length > 0 ? src[0] : '\0';
        switch (first)
        {
            case '<':
            case '>':
                if (src.Length >= 6)
                {
                    foreach (var (_, f) in c.Children)
                    {
                        var tn = f.Name;
                        if (tn.Length > 0 && tn[0] == first && tn.Length >= 6)
                        {
                            // The comparison skips the sign and one optional space, then compares
                            // up to 6 ordinal characters. "< 123456" and "<123456" therefore match
                            // the same node.
                            int i = src.Length > 1 && src[1] == ' ' ? 2 : 1;
                            int k = tn.Length > 1 && tn[1] == ' ' ? 2 : 1;
                            if (string.CompareOrdinal(src.Substring(i, Math.Min(6, src.Length - i)),
                                    tn.Substring(k, Math.Min(6, tn.Length - k))) == 0)
                            { _cas = f; return; }
                        }
                    }
                }
                break;
            case '?':
                foreach (var (_, f) in c.Children)
                {
                    if (!f.Name.StartsWith('?')) continue;
                    if (!ParseQuestionName(f.Name, out var qs, out var qc1, out var qc2, out var error))
                    { ErrorText = error; return; }
                    if (RupCompare.EqStrRup(qs, s.ShortName) && qc1 == s.X[0] && qc2 == s.X[1])
                    {
                        _cas = f;
                        char up1 = MilezoAscii.UpCase(s.X[0]), up2 = MilezoAscii.UpCase(s.X[1]);
                        /* the balloon's ·s / ·S token marks the string-only
                           (description) prompt — store 3.14159265358e+27 */
                        bool stringOnly = f.Balloon != null && (f.Balloon.Contains("·s") || f.Balloon.Contains("·S"));
                        double num = Computer.ValPas(s.V, out bool isNum);
                        // The sentinel 3.14159265358e27 is stored as the numeric value when the
                        // prompt is string-only or the answer does not parse as a number; the text
                        // is always kept as the string value.
                        _vars.Set(up1, up2, stringOnly || !isNum ? SuperValue.V : num, s.V);
                        return;
                    }
                }
                break;
            case '#':
                foreach (var (_, f) in c.Children)
                {
                    if (RupCompare.EqStrRup(src, f.Name))
                    {
                        // Only one loop branch is allowed per operation kind, because _loopName
                        // and _loopIdx hold a single loop.
                        if (_loopName != "") { ErrorText = "Ошибка: ветвь-цикл встpечается в этом виде опеpации более одного pаза"; return; }
                        int i = 1;
                        while (i < src.Length && src[i] == ' ') i++;
                        if (i >= src.Length) { ErrorText = "Ошибка: в описании ветви-цикла после знака # нет имени счета"; return; }
                        while (i < src.Length && src[i] != ' ') _loopName += src[i++];
                        _cas = f;
                        return;
                    }
                }
                break;
            default:
                foreach (var (_, f) in c.Children)
                {
                    if (RupCompare.EqStrRup(f.Name, src)) { _cas = f; return; }
                }
                break;
        }
        ErrorText = " Непpавильно указан вид опеpации";
    }

    /* shared question-name decoder; returns false and sets
       the question error when the name is malformed */
    private static bool ParseQuestionName(string s, out string qs, out char qc1, out char qc2, out string? error)
    {
        qs = ""; qc1 = ' '; qc2 = ' '; error = null;
        int i = 1;
        while (i < s.Length && s[i] == ' ') i++;
        if (i >= s.Length) { error = " Пустая стpока вопpоса"; return false; }
        if (char.IsAsciiLetter(s[i])) qc1 = MilezoAscii.UpCase(s[i]);
        else { error = " После ? должно идти имя пеpеменной (с латинской буквы)"; return false; }
        i++;
        if (i >= s.Length) return true;
        char c2 = s[i];
        if (char.IsAsciiLetterOrDigit(c2) || c2 == ' ') { qc2 = MilezoAscii.UpCase(c2); if (c2 != ' ') i++; }
        else { error = " Втоpой символ пеpеменной должен быть латинской буквой или цифpой"; return false; }
        // A one-letter variable gets '?' as its second character, so "?A text" gives variable A?
        // with prompt "? text" (the prompt keeps the text after the separating space).
        if (qc2 == ' ') qc2 = '?';
        if (i >= s.Length) return true;
        if (s[i] != ' ') { error = " После имени пеpеменной должен идти пpобел"; return false; }
        qs = "?" + s.Substring(i + 1);
        return true;
    }

    /* the group pass */
    private void EvalGroups(DocRecord doc, int month)
    {
        bool found = false;
        foreach (var (_, g) in _cas.Children)
        {
            var gi = g.GroupInfo;
            if (gi == null) continue;
            if (gi.OBreak)
            {
                var obr = RunProvProgram(g, doc);
                if (obr.Error != null) { ErrorText = obr.Error; return; }
                // A Break group's program returning 1 stops the group pass for this operation, and
                // the groups already posted stay posted. Any other value skips only the Break
                // group itself.
                if (PasOps.Round(obr.DoubleValue) != 1) continue;
                return;
            }
            if (gi.OContinue)
            {
                var cres = RunProvProgram(g, doc);
                if (cres.Error != null) { ErrorText = cres.Error; return; }
                // A Continue group's program returning 1 skips this group; otherwise the group
                // posts like any other.
                if (PasOps.Round(cres.DoubleValue) == 1) continue;
            }
            found = true;
            EvalProv(g, doc, month);
            if (ErrorText != null) return;
        }
        // The error is raised only when no group posted. A Break hit before any posting also
        // leaves found false.
        if (!found) ErrorText = "Ошибка: Нет описаний пpоводок для этой опеpации";
    }

    /* run a group's program with the runtime in read-only mode */
    private ComputerResult RunProvProgram(CasNode group, DocRecord doc)
    {
        var gi = group.GroupInfo!;
        if (gi.Prog == null) return new ComputerResult { DoubleValue = 0 };
        // The read-only flag is set here and is not reset after the run; EvalDocument saves and
        // restores it around its own writable run.
        Runtime.ReadOnly = true;
        return NewProvComputer().Run(gi.Prog);
    }

    private Computer NewProvComputer() => new(_vars)
    {
        Accounts = _accounts, Accounting = Runtime, WorkDirName = _journal.WorkDirName
    };

    private void EvalProv(CasNode group, DocRecord doc, int month)
    {
        var gi = group.GroupInfo!;
        if (gi.OHotKey) return;
        if (gi.ODocument) { EvalDocument(gi, doc, month); return; }
        string d = gi.ODebet, c = gi.OCredit;
        var pd = gi.PDebet;
        var pc = gi.PCredit;
        if (pd == null)
        {
            d = ResolveRef(d, doc, true);
            if (ErrorText != null) return;
        }
        if (pc == null)
        {
            c = ResolveRef(c, doc, false);
            if (ErrorText != null) return;
        }
        /* group-value atoms: the program value, or CONSTVALUE*Doc.Sum,
           replaces the operation sum; for Dollar groups the program's A@ does */
        double s = doc.Sum;
        if (gi.Prog != null)
        {
            if (gi.OConstFlag) s = doc.Sum * gi.OConstValue;
            else
            {
                _vars.Set('A', '@', doc.Sum, "");
                _vars.Set('D', 'C', doc.Day, "");
                Runtime.DollarDebet = d;
                Runtime.DollarCredit = c;
                if (gi.ODollar != "") Runtime.DollarParameter = gi.OParameter;
                var gres = RunProvProgram(group, doc); /* read-only group program */
                if (gres.Error != null) { ErrorText = gres.Error; return; }
                // For Dollar groups the program's A@ variable replaces the sum, so a program that
                // leaves A@ untouched posts doc.Sum.
                s = gi.ODollar != "" ? _vars.GetR('A', '@') : gres.DoubleValue;
            }
        }
        /* additional-analytic posting: a credit atom of '=' (or '=N')
           sets parameter N of the debet subaccount; an unknown atom posts nothing */
        if (c.Length > 0 && c[0] == '=')
        {
            // "==", "===" and "====" are aliases for parameters 1, 2 and 3. Any other '=' atom
            // returns without posting either side.
            int n = c switch { "=" or "==" or "=1" => 1, "=2" or "===" => 2, "=3" or "====" => 3,
                "=4" => 4, "=5" => 5, "=6" => 6, "=7" => 7, "=8" => 8, "=9" => 9, _ => 0 };
            if (n > 0) AddHar(month, s, d, n);
            return;
        }
        if (pd == null)
        {
            pd = PostDebet(d, s, month);
        }
        else
        {
            // A cached PDebet/PCredit node is incremented directly, with no leaf check or lookup.
            IncDebet(pd, s);
        }
        if (ErrorText != null) return;
        if (pc == null)
        {
            pc = PostCredit(c, s, month);
        }
        else
        {
            IncCredit(pc, s);
        }
        if (ErrorText != null) return;
        // The cross total is recorded only when both sides posted. The first AddCross result is
        // cached in gi.PCross and reused by later operations with the same group.
        if (pd != null && pc != null)
        {
            // The cached PCross is used even when the accounts came from a '#', '*' or '@'
            // reference resolved differently for this operation.
            if (gi.PCross != null) Runtime.Cross.IncCross(gi.PCross, month, s);
            else gi.PCross = Runtime.Cross.AddCross(d, c, month, s, true);
        }
    }

    /* document group: set vars, check / refresh the document's unique key,
       rotate the description file, then run the group program once in
       document-output mode */
    private void EvalDocument(CasGroupInfo g, DocRecord doc, int month)
    {
        _vars.Set('A', '@', doc.Sum, "");
        _vars.Set('D', 'C', doc.Day, "");
        Runtime.DollarDebet = g.ODebet;
        Runtime.DollarCredit = g.OCredit;
        if (g.ODollar != "") Runtime.DollarParameter = g.OParameter;
        var key = UnikeyStamp.SelectUniKey_(doc.Comment, out _);
        // Without a 7-character unique key or a 10-character time stamp, no file is touched and
        // the program does not run.
        if (key.Length != 7) return;                  /* no stamp — do nothing */
        var ukey = (char)(month + 64) + key;
        var time = UnikeyStamp.SelectTimeFromComment(doc.Comment);
        if (time.Length != 10) return;
        long intTime = IntDes.Fun(time);
        string hash = "~" + ukey;
        // The Unikeys entry "~<month letter><key>" holds the last processed time. The same time
        // seen again, for example on a later rebuild, skips the document entirely.
        if (_journal.Unikeys.Find(hash) == intTime)   /* already current */
            return;
        _journal.Unikeys.Add(hash, intTime);          /* push new or update */
        string baseDir = Path.Combine(_journal.WorkDirName, "TXA", MonthDirs[month - 1], ukey);
        string fileDes = ReadFirstLine20(baseDir + ".DES");
        // The .DES first line is compared as well, so a document whose files already carry this
        // time is left alone even when the Unikeys entry was missing.
        if (time == fileDes) return;                  /* unchanged comment: files untouched */
        /* the changed time becomes .DES line 1 + 40 '*'; the old time line
           and the existing .TXA come before the existing .DES lines */
        try
        {
            using (var tmp = new FileStream(baseDir + ".TMP", FileMode.Create, FileAccess.Write))
            {
                WriteLineCp866(tmp, time);
                WriteLineCp866(tmp, new string('*', 40));
                if (File.Exists(baseDir + ".TXA"))
                {
                    // fileDes is empty when no .DES exists, so the old time line is then an empty
                    // line.
                    WriteLineCp866(tmp, fileDes);      /* the old line 1 as history */
                    CopyTextLines(baseDir + ".TXA", tmp, false);
                }
                if (File.Exists(baseDir + ".DES"))
                {
                    CopyTextLines(baseDir + ".DES", tmp, true);  /* lines 2..n */
                    // The old .DES is deleted before the move because File.Move does not overwrite
                    // an existing target.
                    File.Delete(baseDir + ".DES");
                }
            }
            File.Move(baseDir + ".TMP", baseDir + ".DES");
        }
        catch (IOException)
        {
            _journal.Unikeys.Add(hash, 0);        /* disk error: skip the document until the next rebuild */
            return;
        }
        catch (UnauthorizedAccessException)
        {
            _journal.Unikeys.Add(hash, 0);
            return;
        }
        FileStream outFile;
        try
        {
            // The .TXA is re-created empty before the program runs, so a missing program or a
            // failed run leaves an empty or partial file.
            outFile = new FileStream(baseDir + ".TXA", FileMode.Create, FileAccess.Write);
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        using (outFile)
        {
            if (g.Prog == null) return;               /* no program: the .TXA stays empty */
            var computer = NewProvComputer();
            /* document options byte → number format and accuracy */
            byte fn = doc.DFN;
            // In the DFN options byte, 255 turns on both comma-decimal numbers and full accuracy.
            computer.CommaNumbersMode = fn is 254 or 255;      /* #254/#255: comma-decimal numbers */
            computer.FullAccuracyMode = fn is 253 or 255;      /* #253/#255: calculate with full accuracy */
            computer.SetDocumentOutput(outFile);
            var wasReadOnly = Runtime.ReadOnly;
            // The document program runs writable, unlike the group programs, and the previous
            // read-only state is restored afterwards.
            Runtime.ReadOnly = false;
            var res = computer.Run(g.Prog);
            Runtime.ReadOnly = wasReadOnly;
            computer.SetDocumentOutput(null);
            if (res.Error != null)
            {
                // A program error is appended to the .TXA after a blank line rather than set as
                // ErrorText, so the rebuild goes on.
                WriteLineCp866(outFile, "");
                WriteLineCp866(outFile, "* * * " + res.Error);
            }
        }
    }

    private static string ReadFirstLine20(string path)  /* first line, at most 20 chars, cp866 */
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Up to 21 bytes are read so that a line of 20 characters followed by '\r' still trims
            // correctly; the result is cut to 20 characters.
            var buf = new byte[21];
            int n = 0;
            while (n < buf.Length)
            {
                int b = f.ReadByte();
                if (b < 0 || b == '\n') break;
                buf[n++] = (byte)b;
            }
            if (n > 0 && buf[n - 1] == '\r') n--;
            return MilezoEncoding.Cp866.GetString(buf, 0, n > 20 ? 20 : n);
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /* copies the source file's lines as CRLF lines, optionally skipping the first */
    private static void CopyTextLines(string sourcePath, Stream dest, bool skipFirst)
    {
        var data = File.ReadAllBytes(sourcePath);
        int p = 0;
        bool first = !skipFirst;
        while (p < data.Length)
        {
            int nl = Array.IndexOf(data, (byte)'\n', p);
            int len = (nl < 0 ? data.Length : nl) - p;
            if (len > 0 && data[p + len - 1] == '\r') len--;
            // Line endings are normalized to CRLF. A trailing newline ends the loop without
            // writing an extra empty line.
            if (first) { dest.Write(data, p, len); dest.WriteByte(13); dest.WriteByte(10); }
            if (nl < 0) break;
            p = nl + 1;
            first = true;
        }
    }

    private static void WriteLineCp866(Stream stream, string s)
    {
        var b = MilezoEncoding.Cp866.GetBytes(s);
        stream.Write(b);
        stream.WriteByte(13);
        stream.WriteByte(10);
    }

    /* account references: # = current loop member, *QQ = a variable
       holding an account name, @X = an @-reference */
    private string ResolveRef(string name, DocRecord doc, bool isDebet)
    {
        if (name.Length == 0) return name;
        if (name[0] == '#')
        {
            if (_loopName != "")
            {
                if (name != "#") { ErrorText = "Ошибка: после знака # может идти только пpобел или конец стpоки"; return name; }
                // The loop account was checked to exist in EvalOperation, so the null-forgiving
                // lookup holds while _loopName is set.
                return _accounts.Find(_loopName)!.Children[_loopIdx].Name1;
            }
            return name;
        }
        if (name[0] == '*')
        {
            char v1 = name.Length > 1 ? MilezoAscii.UpCase(name[1]) : '?';
            char v2 = name.Length > 2 ? MilezoAscii.UpCase(name[2]) : '?';
            // Spaces are removed from the variable's text, so "62 01" resolves to account "6201".
            string vs = _vars.GetS(v1, v2).Replace(" ", "");
            if (vs.Length > 0 && vs[0] == '@') return ResolveAt(vs[1..], doc, isDebet);
            return vs;
        }
        if (name[0] == '@') return ResolveAt(name[1..], doc, isDebet);
        return name;
    }

    /* an @-reference: the alfa-function substitution, or an account with
       subaccounts whose subaccount is taken from the next operation-kind
       entry of the document */
    private string ResolveAt(string st, DocRecord doc, bool isDebet)
    {
        string? aliased = Runtime.AlfaFun(st);
        if (aliased != null) return aliased;
        var acc = _accounts.Find(st);
        if (acc == null) { ErrorText = (isDebet ? " @-обpащение к несуществующему дебетуемому счету " : " @-обpащение к несуществующему кpедитуемому счету ") + st; return ""; }
        if (acc.Children.Count == 0) { ErrorText = (isDebet ? " @-обpащение к дебетуемому счету " : " @-обpащение к кpедитуемому счету ") + st + " без субсчетов"; return ""; }
        if (_nextKindEntry > DocRecord.CasLevels) { ErrorText = " Непpавильно указан вид опеpации"; return ""; }
        var vid = doc.GetCas(_nextKindEntry);
        // The kind entry must start with a zero character; the account name is the text after it,
        // up to the first space.
        if (vid.S.Length == 0 || vid.S[0] != 0) { ErrorText = " Ошибка: непpавильно указан вид опеpации"; return ""; }
        var vs = vid.S;
        var result = new System.Text.StringBuilder();
        for (int j = 1; j < vs.Length && vs[j] != ' '; j++) result.Append(vs[j]);
        string name = result.ToString();
        var sub = _accounts.Find(name);
        if (sub == null) { ErrorText = " Ошибка: непpавильно указан вид опеpации"; return ""; }
        // With FreeAtFlag off, the subaccount must be a direct child of the referenced account,
        // unless it sits directly under the root.
        if (!FreeAtFlag && sub.Parent != _accounts.Root && sub.Parent!.Name1 != st)
        { ErrorText = " Ошибка: непpавильно указан вид опеpации"; return ""; }
        // The substitution is recorded so that a later @-reference to the same account in this
        // pass returns the same subaccount through AlfaFun without using another kind entry.
        Runtime.DeposeAlfa(st, name);
        _nextKindEntry++;
        return name;
    }

    /* for account tables restored from an image instead of a rebuild:
       stamp the year / month marks so later evaluation uses them */
    internal void MarkRestoredFromImage(int year, int currentMonth)
    {
        _vars.Set('Y', 'C', year, "");
        _vars.Set('M', 'C', currentMonth, "");
        Runtime.CurrentMonth = currentMonth;
        Runtime.Facts.CurrentYear = year;
        // The flag is set so that Rebuild does not overwrite the restored "before day" values.
        _beforeDayStored = true;
    }


    /* Incremental cousin of Rebuild's per-month body: set M := month and
       evaluate one operation against the existing rules tree, putting its
       effect on the books without a full rebuild. Returns the evaluator's
       error text, or null on success. */
    public string? EvalAppendedOperation(DocRecord doc, int month)
    {
        ErrorText = null;
        _vars.Set('M', 'C', month, "");
        Runtime.CurrentMonth = month;
        // CurrentDoc is cleared even if evaluation throws, so no stale document is left on the
        // runtime.
        try { EvalOperation(doc, month); }
        finally { Runtime.CurrentDoc = null; }
        return ErrorText;
    }


    /* debets must be leaf accounts */
    private AccountNode? PostDebet(string d, double s, int month)
    {
        var a = _accounts.Find(d);
        if (a == null) { ErrorText = " Неизвестный дебетуемый счет " + d; return null; }
        if (a.Children.Count != 0) { ErrorText = " Дебетуемый счет " + d + " состоит из субсчетов"; return null; }
        IncDebet(a, s);
        return a;
    }

    private AccountNode? PostCredit(string c, double s, int month)
    {
        var a = _accounts.Find(c);
        if (a == null) { ErrorText = " Неизвестный кpедитуемый счет " + c; return null; }
        if (a.Children.Count != 0) { ErrorText = " Кpедитуемый счет " + c + " состоит из субсчетов"; return null; }
        IncCredit(a, s);
        return a;
    }

    private void IncDebet(AccountNode a, double s)
    {
        a.Record.M_OD += s;
        // Debits roll up through every ancestor up to the root, so each parent's M_OD is the sum
        // of its leaves posted this month.
        if (a != _accounts.Root) IncDebet(a.Parent!, s);
    }

    private void IncCredit(AccountNode a, double s)
    {
        a.Record.M_OK += s;
        if (a != _accounts.Root) IncCredit(a.Parent!, s);
    }

    /* atom '=N': sets parameter n of a subaccount for this month to the
       operation sum minus the previous month's value, and clears the
       parameter's zero-flag for this month */
    private void AddHar(int month, double s, string d, int n)
    {
        var a = _accounts.Find(d);
        if (a == null) { ErrorText = " Субсчет " + d + " отсутствует"; return; }
        if (a.Parent == _accounts.Root) { ErrorText = " Счет " + d + " не является субсчетом, его паpаметpы нельзя изменять"; return; }
        var r = a.Record;
        var res = r.GetRest();
        // The stored value is the change from the previous month. A sum of 150 with a previous
        // value of 100 stores 50, so PP for this month gives back 150.
        res.SetParamV(n, month, s - AccountMath.PP(_accounts, d, month - 1, n));
        // Clearing bit m marks parameter n as nonzero for this month; CdcMonth had set the bit at
        // the start of the month.
        r.SetZeroP(n, (ushort)(r.GetZeroP(n) & ~(1 << month)));
        r.SetRest(res);
    }

}
