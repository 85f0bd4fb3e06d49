/*
 * Keeps an in-memory list of dated facts, each a sequence of string or number fields, read from
 * FACTS.B in a work directory and written out as FACTS.E with only the active facts. Prototype
 * strings from PROTO.RPT sit alongside for prefix matching through ProtoBegin and ProtoContinue.
 * DoSearch walks facts forward or backward inside a window set by Rewind or RewindRange, and for
 * matches it copies field values into a VarBlock, sums them or deactivates the facts. When a
 * "fastfact" file is present, a lazily built index from field position and value to chain
 * positions lets DoSearch visit only candidate facts. StoreFact, ClearYear, ClearFrom and
 * RestoreChain extend, truncate or drop that index so its positions keep matching the chain.
 */
using System.Text;
using Milezo.Core.CompUnit;

namespace Milezo.Core.Accounting;

// Direct port of FactsUnit (MilezoUn/FactUnit.pas): factual base — the FACTS.B text format,
// proto patterns (PROTO.RPT), fact storage with search/rewind and the FACTS.E save.
// Facts fields keep the source order.
public sealed class FactsStore
{
    /// <summary>
    /// Facts in load and append order; _current, _fact1, _fact2 and the index all hold positions
    /// into this list, so any removal that shifts positions other than a tail cut must reset the
    /// index.
    /// </summary>
    internal readonly List<FactRecord> _chain = [];
    internal readonly List<string[]> _protos = [];   // [0] = value, then the fields after '%'
    private int _current = -1;                        // Current, absolute index (-1 = NIL)
    /// <summary>
    /// _fact1 and _fact2 bound the search window inclusively as chain positions; DoSearch saves
    /// both and restores them on exit.
    /// </summary>
    private int _fact1 = -1;
    private int _fact2 = -1;                          // -1 = none (Rewind)
    /// <summary>
    /// Pool of string field values; key and value are the same instance, so equal texts across
    /// facts share one string.
    /// </summary>
    internal readonly Dictionary<string, string> _intern = new(StringComparer.Ordinal);

	    /// <summary>
	    /// Set by DoSearch from the last matched fact; the date parts stay 0 when nothing matched.
	    /// </summary>
	    public bool SearchSuccess { get; private set; }
	    public int SearchYear { get; private set; }
	    public int SearchMonth { get; private set; }
	    public int SearchDay { get; private set; }
	    // Nselected stays 0 in the source (declared, never written)
    public long Found { get; private set; }
	    public long Selected => 0;

    public int Count => _chain.Count;

    // ------------------------------ PROTO.RPT ------------------------------
    public void LoadPrototypes(string workDirName)
    {
        _protos.Clear();
        // Entry 1 is always this fixed prototype, so ProtoBegin tries it first, and a PROTO.RPT
        // line with the same value counts as a duplicate.
        _protos.Add(["ta", ",", ",", ",", ",", ","]);
        string path = Path.Combine(workDirName, "PROTO.RPT");
        // Without PROTO.RPT only the built-in prototype exists.
        if (!File.Exists(path))
        {
            return;
        }

        foreach (string ln in PasTextFile.ReadLines(path))
        {
            // Lines of spaces only, including empty ones, and lines starting with '*' are skipped;
            // IsEmptyS returns true on "", so ln[0] is never read on an empty line.
            if (IsEmptyS(ln) || ln[0] == '*')
            {
                continue;
            }

            List<string> fields = [];
            string rest = ln;
            // Each '%' ends one field, trimmed of spaces; text after the last '%' is dropped, e.g.
            // "ab % , %x" gives ["ab", ","].
            while (true)
            {
                int p = rest.IndexOf('%');
                if (p < 0)
                {
                    break;
                }

                fields.Add(FullStrip(rest[..p]));
                rest = rest[(p + 1)..];
                // A line with more than 32 fields stops the whole load, so later lines are not
                // read.
                if (fields.Count > 32)
                {
                    return;
                }
            }

            // A non-comment line without any '%' also ends the load.
            if (fields.Count == 0)
            {
                return;
            }

            bool exists = false;
            foreach (var prot in _protos)
            {
                if (prot[0] == fields[0])
                {
                    exists = true;
                    break;
                }
            }

            // A line whose first field equals an existing prototype value ends the load instead of
            // being skipped.
            if (exists)
            {
                return;
            }

            _protos.Add([.. fields]);
        }
    }

    // ProtoBegin: the number of the proto that the string's first value belongs to (1-based), 0 if none.
    public int ProtoBegin(string s, out int k)
    {
        // Returns the first prototype in list order whose value is an ordinal prefix of s; e.g.
        // "ta12" matches the built-in "ta", giving 1 with k = 2. An empty value is a prefix of
        // every string.
        for (int pn = 0; pn < _protos.Count; pn++)
        {
            string val = _protos[pn][0];
            if (s.Length >= val.Length && string.CompareOrdinal(s[..val.Length], val) == 0)
            {
                k = val.Length;
                return pn + 1;
            }
        }

        k = 0;
        return 0;
    }

    // ProtoContinue: the n-th subsequent string of proto pn; Pev is true on result 2.
    public bool ProtoContinue(string s, int pn, int n, out int k)
    {
        // n counts from 1 over the whole entry, so n = 1 reads the value itself and n = 2 the
        // first string after it; for the built-in entry n = 2 gives ",". Out-of-range pn or n
        // yields "".
        string val = pn >= 1 && pn <= _protos.Count && n >= 1 && n <= _protos[pn - 1].Length ? _protos[pn - 1][n - 1] : "";
        // An empty expected string succeeds without consuming anything (k = 0).
        if (val.Length == 0)
        {
            k = 0;
            return true; // result <> 2
        }

        if (s.Length >= val.Length && string.CompareOrdinal(s[..val.Length], val) == 0)
        {
            k = val.Length;
            return true; // result = 2
        }

        k = 0;
        return false;
    }

    /// <summary>
    /// Numbers outside 1..Count give "???".
    /// </summary>
    public string ProtoString(int pn) => pn >= 1 && pn <= _protos.Count ? _protos[pn - 1][0] : "???";

    // ------------------------------ load FACTS.B ------------------------------
    // File format: a dddd block = separator_line + fields until a blank record separator.
    // Writes end with DosCrLf, so lines come back without the '\r'.
    public void Load(string workDirName)
    {
        // The chain, index, cursor, window and search results are all reset before reading, so a
        // missing FACTS.B leaves an empty store.
        _chain.Clear();
        ResetIndex();
        // Indexed search stays on or off for this store until the next Load.
        _fastFactsEnabled = File.Exists(Path.Combine(workDirName, "fastfact"));
        _current = -1;
        _fact1 = -1;
        _fact2 = -1;
        SearchSuccess = false;
        Found = 0;

        string path = Path.Combine(workDirName, "FACTS.B");
        if (!File.Exists(path))
        {
            return;
        }

        // One accumulator reused per fact; StoreFact builds its own FactField array from it, so
        // clearing it after each Flush does not touch stored facts.
        var fields = new List<(bool IsStr, string S, double D)>();
        int day = 0, month = 0, year = 0;
        bool inFact = false;

        void Flush()
        {
            StoreFact(year, month, day, fields);
            fields.Clear();
        }

        foreach (string ln in PasTextFile.ReadLines(path))
        {
            // An empty line closes the open fact; further empty lines between facts do nothing. A
            // header followed directly by an empty line stores a fact with no fields.
            if (ln.Length == 0)
            {
                if (inFact)
                {
                    Flush();
                    inFact = false;
                }

                continue;
            }

            if (!inFact)
            {
                // the fact header line: dmy reading of the date
                string[] parts = ln.Split('.');
                if (parts.Length != 3
                    || !int.TryParse(parts[0], out int dd)
                    || !int.TryParse(parts[1], out int mm)
                    || !int.TryParse(parts[2], out int yy))
                {
                    throw new InvalidDataException("Ошибка в FACTS.B (ddd/mmm/yyy)");
                }

                year = yy;
                month = mm;
                day = dd;
                inFact = true;
            }
            else if (ln.StartsWith("N=", StringComparison.Ordinal))
            {
                // Number fields are parsed with Computer.ValPas; a failed parse throws.
                double d = Computer.ValPas(ln[2..], out bool ok);
                if (!ok)
                {
                    throw new InvalidDataException("Ошибка в FACTS.B (d)");
                }

                fields.Add((false, "", d));
            }
            else if (ln.StartsWith("S=", StringComparison.Ordinal))
            {
                // String fields keep the text after "S=" verbatim, with SuperValue.V as the number
                // part.
                fields.Add((true, ln[2..], SuperValue.V));
            }
            // else: a blank field — skipped, like the source
        }

        // The last fact is stored even when the file ends without a closing empty line.
        if (inFact)
        {
            Flush();
        }
    }

    /// <summary>
    /// Returns the pooled instance equal to s, registering s the first time it is seen; "" is
    /// returned as is and never pooled.
    /// </summary>
    internal string Intern(string s)
    {
        if (s.Length == 0)
        {
            return "";
        }

        if (_intern.TryGetValue(s, out string? existing))
        {
            return existing;
        }

        _intern.Add(s, s);
        return s;
    }

    // Faststorage: builds a fact record and appends it at the end of the chain.
    public FactRecord StoreFact(int year, int month, int day,
        IReadOnlyList<(bool IsStr, string S, double D)> fields)
    {
        // N is one more than the last record's N, or 1 in an empty chain; after a tail removal
        // numbering continues from the new last record.
        var rec = new FactRecord
        {
            N = _chain.Count > 0 ? _chain[^1].N + 1 : 1,
            Year = year,
            Month = month,
            Day = day,
            Fields = new FactField[fields.Count]
        };

        for (int i = 0; i < fields.Count; i++)
        {
            var (isStr, s, d) = fields[i];
            rec.Fields[i] = new FactField(isStr, isStr ? Intern(s) : null, d);
        }

        // Lbl is the first CP866 byte of a non-empty first string field; DoSearch compares it
        // against the first bound block element. Other facts keep the default Lbl.
        if (fields.Count > 0 && fields[0].IsStr && fields[0].S.Length > 0)
        {
            rec.Lbl = MilezoEncoding.Cp866.GetBytes(fields[0].S)[0]; // lbl='#': the first char (CP866 byte)
        }

        _chain.Add(rec);
        // The index is only extended when it already exists; appended positions are larger than
        // all earlier ones, which keeps every PosList sorted for BinarySearch. _indexAppends
        // drives the periodic compaction in DoSearch.
        if (_indexSingle is not null)
        {
            IndexFactFields(_chain.Count - 1);
            _indexAppends++;
        }
        return rec;
    }

    // ------------------------------ rewind / search ------------------------------
    public void Rewind()
    {
        SearchSuccess = false;
        // The window becomes the whole chain with the cursor on its first fact; an empty chain
        // leaves all three at -1 because Count - 1 is -1.
        _current = _chain.Count > 0 ? 0 : -1;
        _fact1 = _chain.Count > 0 ? 0 : -1;
        _fact2 = _chain.Count - 1;
    }

    public void RewindBuffer()
    {
        // Only the cursor is cleared; the window stays as it was.
        SearchSuccess = false;
        _current = -1;
    }

    public void RewindRange(double t1, double t2)
    {
        Rewind();
        if (_chain.Count == 0)
        {
            return;
        }

        // A bound is a number like mm.dd times 100 or yyyy.mmdd times 10000: 3.15 gives month 3,
        // day 15 of CurrentYear; 1996.0315 gives 19960315. Values up to 12.31 take CurrentYear.
        long c1 = PasOps.Round(t1 * 100), c2 = PasOps.Round(t2 * 100);
        // A bound above 12.31 carries its own year, taken as the integer part of the number.
        long year1 = c1 > 1231 ? (long)t1 : CurrentYear;
        long year2 = c2 > 1231 ? (long)t2 : CurrentYear;

        if (c1 > 1231)
        {
            c1 = PasOps.Round(t1 * 10000) - year1 * 10000;
        }

        if (c2 > 1231)
        {
            c2 = PasOps.Round(t2 * 10000) - year2 * 10000;
        }

        long month1 = c1 / 100, day1 = c1 % 100;
        long month2 = c2 / 100, day2 = c2 % 100;
        // Only the lower bound replaces a zero day or month with 1, so 3.0 as lower bound starts
        // at March 1; as upper bound it gives to = year*10000 + 300, which ends the range before
        // March 1.
        if (day1 == 0)
        {
            day1 = 1;
        }

        if (month1 == 0)
        {
            month1 = 1;
        }

        long from = year1 * 10000 + month1 * 100 + day1;
        long to = year2 * 10000 + month2 * 100 + day2;
        if (to < from)
        {
            // A reversed range is empty.
            _current = -1; _fact1 = -1; _fact2 = -1;
            return;
        }

        int a1 = -1, a2 = -1;
        // a1 becomes the first fact dated on or after from and a2 the last dated on or before to;
        // the window runs from a1 to a2 by position, so out-of-range facts between them are inside
        // it when dates are not in order.
        for (int i = 0; i < _chain.Count; i++)
        {
            long c = _chain[i].Year * 10000L + _chain[i].Month * 100 + _chain[i].Day;
            if (c >= from && a1 < 0)
            {
                a1 = i;
            }

            if (c <= to)
            {
                a2 = i;
            }
        }

        // With no fact in range the cursor and window become -1, and a following DoSearch visits
        // nothing.
        if (a1 < 0 || a2 < 0 || a1 > a2)
        {
            _current = -1; _fact1 = -1; _fact2 = -1;
        }
        else
        {
            _fact1 = a1;
            _fact2 = a2;
            _current = a1;
        }
    }

    // Ported scanner: mode 1=total 2=snap 3=erase 4=into&erase; vars[var][idx].
    public void DoSearch(IReadOnlyList<SearchElem> block, int mode, VarBlock vars)
    {
        bool forTotal = mode == 1;
        bool forSnap = mode == 2;
        bool forErase = mode is 3 or 4;
        // Modes 1 and 3 run forward from _fact1, modes 2 and 4 backward from _fact2. Any other
        // mode resumes forward from the current cursor, stops at the first match and keeps the
        // cursor just past it, so repeated calls step through matches.
        bool backward = forSnap || mode == 4;
        SearchSuccess = false;
        Found = 0;
        SearchYear = SearchMonth = SearchDay = 0;
        // Saved so the cursor can be restored for total, snap and erase, and the window in every
        // mode.
        int curSaved = _current, f1 = _fact1, f2 = _fact2;
        if (forTotal || mode == 3)
        {
            _current = _fact1;
        }
        else if (backward)
        {
            _current = _fact2;
        }

        int lbl = -1; // Elem[1].VarAttr='#' and type string -> the label byte (first char, CP866)
        // When the first element is bound, a fact's Lbl must equal the first CP866 byte of that
        // element's string; an empty string requires Lbl 0.
        if (block.Count > 0 && block[0].V == 1)
        {
            lbl = block[0].S.Length > 0 ? MilezoEncoding.Cp866.GetBytes(block[0].S)[0] : 0;
        }

        // A fact matches when active, its label agrees, and every bound element (V == 1) equals
        // the field at the same position: strings by ordinal equality, numbers after both are
        // rounded by ToReal48. A missing field compares as the string "NO ELEM".
        bool Visit(int pos)
        {
            FactRecord fact = _chain[pos];
            bool match = fact.Active;
            if (match && lbl >= 0 && fact.Lbl != lbl)
            {
                match = false;
            }

            for (int i = 0; i < block.Count && match; i++)
            {
                SearchElem ve = block[i];
                if (ve.V != 1)
                {
                    continue;
                }

                var fld = i < fact.Fields.Length ? fact.Fields[i] : new FactField(true, "NO ELEM", SuperValue.V);
                match = ve.IsStr ? (fld.IsStr && fld.S == ve.S) : (!fld.IsStr && EqDouble(fld.D, ve.D));
            }

            if (!match)
            {
                return false;
            }

            Found++;
            SearchSuccess = true;
            SearchYear = fact.Year;
            SearchMonth = fact.Month;
            SearchDay = fact.Day;
            // Each unbound element (V == 0) receives its field; fields past the end of the fact
            // leave the variable untouched. In total mode numbers add up, e.g. a variable at 5 and
            // fields 2 and 3 in two matching facts give 10, and a string field adds 0 to a numeric
            // variable.
            for (int i = 0; i < block.Count; i++)
            {
                SearchElem ve = block[i];
                if (ve.V != 0 || i >= fact.Fields.Length)
                {
                    continue;
                }

                var fld = fact.Fields[i];
                if (forTotal)
                {
                    double cur = vars.GetR(ve.Var.Vc, ve.Var.Idx);
                    if (SuperValue.Is(cur))
                    {
                        vars.Set(ve.Var.Vc, ve.Var.Idx, SuperValue.V,
                            fld.IsStr ? vars.GetS(ve.Var.Vc, ve.Var.Idx) + fld.S : "ошибка total - число + стpока");
                    }
                    else
                    {
                        vars.Set(ve.Var.Vc, ve.Var.Idx, cur + (fld.IsStr ? 0 : fld.D), vars.GetS(ve.Var.Vc, ve.Var.Idx));
                    }
                }
                else if (fld.IsStr)
                {
                    // Outside total mode a string field puts the variable in string state (number
                    // SuperValue.V); a number field replaces the number and keeps the string part.
                    vars.Set(ve.Var.Vc, ve.Var.Idx, SuperValue.V, fld.S);
                }
                else
                {
                    vars.Set(ve.Var.Vc, ve.Var.Idx, fld.D, vars.GetS(ve.Var.Vc, ve.Var.Idx));
                }
            }

            // Erased facts stay in the chain and the index, but Visit rejects them and SaveFactsE
            // skips them.
            if (forErase)
            {
                fact.Active = false;
            }

            return !(forTotal || forErase); // snap stops at the first match; total and erase scan on
        }

        // Indexed scan: drives over the shortest position list of the bound block elements.
        PosList? drive = null;
        bool anyDrivableLabeled = false;
        if (_fastFactsEnabled)
        {
            // Every bound element except one holding the string "NO ELEM" looks up its field
            // position and value; the shortest hit list drives the scan, since a match must appear
            // in each bound element's list. A key with no hits means no fact can match.
            for (int i = 0; i < block.Count; i++)
            {
                if (block[i].V != 1)
                {
                    continue;
                }
                if (block[i].IsStr && block[i].S == "NO ELEM")
                {
                    continue;
                }

                anyDrivableLabeled = true;
                if (_indexSingle is null)
                {
                    // The index is built on first indexed use; after more than a million appended
                    // positions the lists are compacted to drop spare capacity and the counter
                    // restarts.
                    BuildSearchIndex();
                }
                else if (_indexAppends > 1000000)
                {
                    foreach (var list in _indexMulti!.Values)
                    {
                        list.Compact();
                    }

                    _indexAppends = 0;
                }

                PosList? hits = IndexGet(MakeKey(i, block[i].IsStr, block[i].S, block[i].D));
                if (hits is null)
                {
                    drive = new PosList(); // the byte equality can hold for no fact
                    break;
                }

                if (drive is null || hits.Count < drive.Count)
                {
                    drive = hits;
                }
            }
        }

        if (!anyDrivableLabeled)
        {
            drive = null;
        }

        if (drive is not null)
        {
            int cur0 = _current;
            // Backward: starts at the largest listed position not above the cursor, e.g. list
            // [2,5,9] with cursor 7 gives complement ~2, so i = 1 and p = 5, then walks down until
            // below _fact1. A cursor of -1 visits nothing on either indexed path.
            if (cur0 >= 0 && backward)
            {
                int lower = _fact1 >= 0 ? _fact1 : 0;
                int i = drive.BinarySearch(cur0);
                if (i < 0)
                {
                    i = ~i - 1;
                }

                for (; i >= 0; i--)
                {
                    int p = drive[i];
                    if (p < lower)
                    {
                        break;
                    }

                    // The cursor follows the visited position; on a stopping match it moves one
                    // step past it in the walk direction.
                    _current = p;
                    if (Visit(p))
                    {
                        _current = p - 1;
                        break;
                    }
                }
            }
            else if (cur0 >= 0)
            {
                int upper = _fact2 >= 0 ? _fact2 : _chain.Count - 1;
                // Forward: starts at the smallest listed position not below the cursor and stops
                // past _fact2.
                int i = drive.BinarySearch(cur0);
                if (i < 0)
                {
                    i = ~i;
                }

                for (; i < drive.Count; i++)
                {
                    int p = drive[i];
                    if (p > upper)
                    {
                        break;
                    }

                    _current = p;
                    if (Visit(p))
                    {
                        _current = p + 1;
                        break;
                    }
                }
            }
        }
        else while (_current >= 0 && _current < _chain.Count)
            {
                // The forward end is found by comparing each fact's N with that of the _fact2
                // fact, not by position.
                if (!backward && _fact2 >= 0 && _chain[_current].N > _chain[_fact2].N)
                {
                    break;
                }

                if (Visit(_current))
                {
                    if (forSnap)
                    {
                        _current--;
                    }
                    else
                    {
                        _current++;
                    }

                    break;
                }

                _current += backward ? -1 : 1;
                if (backward && _fact1 >= 0 && _current < _fact1)
                {
                    break;
                }
            }

        // The position is restored after total, snap and erase searches; the range always.
        if (forTotal || forSnap || forErase)
        {
            _current = curSaved;
        }

        _fact1 = f1;
        _fact2 = f2;
    }

    /// <summary>
    /// Numbers are equal when they agree after ToReal48, so values differing only below the 39
    /// mantissa bits match.
    /// </summary>
    private static bool EqDouble(double x, double y) => ToReal48(x) == ToReal48(y);

    // Rounds to the 39-bit mantissa of a Pascal real.
    private static double ToReal48(double x)
    {
        if (x == 0 || double.IsNaN(x) || double.IsInfinity(x))
        {
            return x;
        }

        double sign = x < 0 ? -1 : 1;
        double abs = Math.Abs(x);
        // exp makes abs / 2^exp fall in (0.5, 1]; Floor then drops bits below 2^-39, shrinking the
        // magnitude, and the sign is put back afterwards. Exact powers of two come back unchanged.
        int exp = (int)Math.Ceiling(Math.Log2(abs));
        double mantissa = abs / Math.Pow(2, exp);
        mantissa = Math.Floor(mantissa * 549755813888d) / 549755813888d;
        return sign * mantissa * Math.Pow(2, exp);
    }

    /// <summary>
    /// True for "" and for strings of spaces only; tabs and other whitespace count as content.
    /// </summary>
    private static bool IsEmptyS(string s)
    {
        foreach (char ch in s)
        {
            if (ch != ' ')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only spaces are trimmed, not tabs.
    /// </summary>
    private static string FullStrip(string s) => s.Trim(' ');

    /// <summary>
    /// Set by Load from the presence of "fastfact"; when false DoSearch always scans linearly.
    /// </summary>
    internal bool _fastFactsEnabled;

    // faxp_SearchNum storage: a double or a string as member of the label's number-record.
    internal readonly record struct FactKey(int Field, bool IsStr, string S, long Bits);

    // A growable position list of a field bucket.
    internal sealed class PosList
    {
        public int[] A = [];
        public int Count;
        public int this[int i] => A[i];
        public void Add(int pos)
        {
            if (Count == A.Length)
            {
                Array.Resize(ref A, Math.Max(4, A.Length * 2));
            }

            A[Count++] = pos;
        }
        public void Compact()
        {
            if (A.Length != Count)
            {
                Array.Resize(ref A, Count);
            }
        }
        /// <summary>
        /// Searches only the first Count entries; an absent value gives the complement of its
        /// insertion point.
        /// </summary>
        public int BinarySearch(int value) => Array.BinarySearch(A, 0, Count, value);
    }

    internal Dictionary<FactKey, int>? _indexSingle;          // the ubiquitous singleton bucket
    internal Dictionary<FactKey, PosList>? _indexMulti;
    /// <summary>
    /// Reused buffer of keys to remove, since _indexSingle cannot change while it is being
    /// enumerated.
    /// </summary>
    private readonly List<FactKey> _indexTrash = [];
    private int _indexAppends;

    private static FactKey MakeKey(int field, bool isStr, string s, double d) => isStr
        ? new FactKey(field, true, s ?? "", 0L)
        : new FactKey(field, false, "",
            BitConverter.DoubleToInt64Bits(d == 0 ? 0d : ToReal48(d))); // +0.0 singleton, ±0.0 alike

    /// <summary>
    /// A key seen once sits in _indexSingle as a bare position; its second position moves it into
    /// _indexMulti as a two-entry list, so each key lives in exactly one of the two dictionaries.
    /// </summary>
    private void IndexAdd(FactKey key, int pos)
    {
        if (_indexMulti!.TryGetValue(key, out var wide))
        {
            wide.Add(pos);
        }
        else if (_indexSingle!.TryGetValue(key, out int one))
        {
            var list = new PosList();
            list.Add(one);
            list.Add(pos);
            _indexMulti.Add(key, list);
            _indexSingle.Remove(key);
        }
        else
        {
            _indexSingle.Add(key, pos);
        }
    }

    private PosList? IndexGet(FactKey key)
    {
        if (_indexMulti!.TryGetValue(key, out var wide))
        {
            return wide;
        }

        if (_indexSingle!.TryGetValue(key, out int one))
        {
            return new PosList { A = [one], Count = 1 }; // a view — never cached
        }

        return null;
    }

    /// <summary>
    /// Indexes every field of every fact, active or not, then compacts each list.
    /// </summary>
    internal void BuildSearchIndex()
    {
        _indexSingle = [];
        _indexMulti = [];
        for (int p = 0; p < _chain.Count; p++)
        {
            IndexFactFields(p);
        }

        foreach (var list in _indexMulti.Values)
        {
            list.Compact();
        }

        _indexAppends = 0;
    }

    private void IndexFactFields(int pos)
    {
        var fields = _chain[pos].Fields;
        // Keys include the field position, so the same value at two positions gives two keys.
        for (int j = 0; j < fields.Length; j++)
        {
            var (isStr, s, d) = fields[j];
            IndexAdd(MakeKey(j, isStr, s, d), pos);
        }
    }

    /// <summary>
    /// Dropping the index forces the next indexed search to rebuild it; used wherever positions
    /// shift or the chain is replaced.
    /// </summary>
    private void ResetIndex()
    {
        _indexSingle = null;
        _indexMulti = null;
        _indexAppends = 0;
    }

    /// <summary>
    /// Removes every position &gt;= cut, which is correct only when the chain lost exactly its tail
    /// from cut. Sorted lists make BinarySearch(cut) the count of entries below cut, e.g. [1,4,7]
    /// with cut 5 gives ~2, so Count 2. Shortened lists stay in _indexMulti even with 0 or 1
    /// entries.
    /// </summary>
    private void TruncateIndex(int cut)
    {
        if (_indexSingle is null)
        {
            return;
        }

        foreach (var kv in _indexSingle)
        {
            if (kv.Value >= cut)
            {
                _indexTrash.Add(kv.Key);
            }
        }

        foreach (var key in _indexTrash)
        {
            _indexSingle.Remove(key);
        }

        _indexTrash.Clear();
        foreach (var list in _indexMulti!.Values)
        {
            int at = list.BinarySearch(cut);
            list.Count = at >= 0 ? at : ~at;
        }

        _indexAppends = 0;
    }

	    /// <summary>
	    /// Year that RewindRange gives to bounds up to 12.31.
	    /// </summary>
	    public int CurrentYear { get; set; }

    // ------------------------------ storage management ------------------------------
    public void ClearYear(int year)
    {
        // Finds the first fact dated on or after January 1 of year (any day >= 1 qualifies); if no
        // later fact lies before that year, the whole tail is cut and the index truncated,
        // otherwise all such facts are removed wherever they are and the index is reset. The
        // cursor and window are cleared either way.
        int first = _chain.FindIndex(f => f.Year > year || (f.Year == year && (f.Month > 1 || (f.Month == 1 && f.Day >= 1))));
        if (first >= 0)
        {
            if (_chain.FindIndex(first + 1, f => !(f.Year > year || (f.Year == year && (f.Month > 1 || (f.Month == 1 && f.Day >= 1))))) < 0)
            {
                _chain.RemoveRange(first, _chain.Count - first);
                TruncateIndex(first);
            }
            else
            {
                _chain.RemoveAll(f => f.Year > year || (f.Year == year && (f.Month > 1 || (f.Month == 1 && f.Day >= 1))));
                ResetIndex();
            }
        }

        _current = -1;
        _fact1 = -1;
        _fact2 = -1;
    }

    public void ClearFrom(int year, int month, int day)
    {
        // Removes everything from the first fact dated on or after the given date to the end of
        // the chain, including any earlier-dated facts after it, which allows a plain index
        // truncation.
        int first = _chain.FindIndex(f => f.Year > year || (f.Year == year && (f.Month > month || (f.Month == month && f.Day >= day))));
        if (first >= 0)
        {
            _chain.RemoveRange(first, _chain.Count - first);
            TruncateIndex(first);
        }

        _current = -1;
        _fact1 = -1;
        _fact2 = -1;
    }

    public FactRecord this[int index] => _chain[index];

    // Saves the inserted/modified (Active) facts only: real records as FACTS.E, the DOS/Pascal
    // save flow. A failed create (read-only media, missing folder) is silently ignored.
    public void SaveFactsE(string workDirName)
    {
        // Lines are CP866-encoded and end with CRLF.
        static void WriteLine(Stream stream, string line) =>
            stream.Write(MilezoEncoding.Cp866.GetBytes(line + "\r\n"));

        try
        {
            // FileMode.Create replaces an existing FACTS.E; an I/O error in the middle leaves a
            // partly written file.
            using var stream = new FileStream(Path.Combine(workDirName, "FACTS.E"), FileMode.Create, FileAccess.Write);
            foreach (FactRecord fact in _chain)
            {
                if (!fact.Active)
                {
                    continue;
                }

                // Each active fact is written as an unpadded "d.m.y" header, its S= and N= lines
                // with numbers from CPrintf.Scientific14, and an empty line: the layout Load
                // parses.
                WriteLine(stream, $"{fact.Day}.{fact.Month}.{fact.Year}");
                foreach (var (isStr, s, d) in fact.Fields)
                {
                    WriteLine(stream, isStr ? "S=" + s : "N=" + CPrintf.Scientific14(d));
                }

                WriteLine(stream, "");
            }
        }
        catch (IOException) { } // read-only media (CD-ROM) or other I/O refusal
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Chain holds the same FactRecord objects as the store, so Active is copied separately because
    /// Visit can clear it on those shared objects.
    /// </summary>
    public sealed class FactsSnapshot
    {
        internal FactRecord[] Chain = [];
        internal bool[] Active = [];
    }

    public FactsSnapshot SnapshotChain()
    {
        var active = new bool[_chain.Count];
        for (int i = 0; i < _chain.Count; i++)
        {
            active[i] = _chain[i].Active;
        }

        return new FactsSnapshot { Chain = [.. _chain], Active = active };
    }

    /// <summary>
    /// Puts back the snapshot's records and their Active flags, undoing erasures made since, then
    /// drops the index and clears the cursor and window because positions may differ.
    /// </summary>
    public void RestoreChain(FactsSnapshot snapshot)
    {
        _chain.Clear();
        _chain.AddRange(snapshot.Chain);
        for (int i = 0; i < _chain.Count; i++)
        {
            _chain[i].Active = snapshot.Active[i];
        }

        ResetIndex();
        _current = -1;
        _fact1 = -1;
        _fact2 = -1;
    }
}
