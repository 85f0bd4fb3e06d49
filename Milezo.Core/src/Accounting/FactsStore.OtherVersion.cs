/*
 * Keeps an in-memory stack of dated records, each a list of string or number fields, read from
 * FACTS.B and written to FACTS.E, plus text templates from PROTO.RPT that are matched against
 * string prefixes. Rewind or RewindRange sets a cursor (_current) inside a position range
 * (_fact1.._fact2). DoSearch then walks that range, the selection buffer, or a list of candidate
 * positions taken from an index. It checks constant fields and copies the other fields into caller
 * variables. The index is built on the first indexed search, extended by StoreFact, trimmed when
 * the tail is removed and dropped by other changes; numbers are compared after truncation to 39
 * mantissa bits.
 */
using System.IO;
using Milezo.Core.CompUnit;

namespace Milezo.Core.Accounting;

/// <summary>
/// Хранилище накладных (фактов): стек накладных с поиском по значениям полей, выборкой в буфер и сортировкой буфера.
/// Если в рабочей папке есть файл fastfact, поиск идёт через индекс по значениям полей вместо просмотра всего стека.
/// </summary>
public sealed class FactsStore
{
    /// <summary>
    /// Records in load and append order. Positions in this list are what the index, the cursor
    /// fields and the selection range refer to, so any removal from the middle must drop the index.
    /// </summary>
    internal readonly List<FactRecord> _chain = [];
    /// <summary>
    /// Scratch list that TruncateIndex uses to collect keys, since a Dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly List<FactKey> _indexTrash = [];

    // база прототипов
    internal readonly List<string[]> _protos = [];
    /// <summary>
    /// Positions in _chain: _current is the search cursor, and _fact1 and _fact2 are the first and
    /// last positions of the active range, both inclusive.
    /// </summary>
    private int _current = -1, _fact1 = -1, _fact2 = -1;        // -1 = нет
    private readonly List<FactRecord> _selectBuf = [];            // буфер выборки
    /// <summary>
    /// Maps each stored string to one shared instance, so equal field strings of many records refer
    /// to the same object.
    /// </summary>
    internal readonly Dictionary<string, string> _intern = new(StringComparer.Ordinal);

    /// <summary>
    /// Cap on the selection buffer. Matches beyond it still count in Found, but they only set
    /// SelectError.
    /// </summary>
    private const int SelectLimit = 20000;

    // Ключ индекса поиска: номер поля, тип значения и само значение.
    internal readonly record struct FactKey(int Field, bool IsStr, string S, long Bits);
    /// <summary>
    /// Growable array of record positions. A full build walks upward and StoreFact appends at the
    /// end, so the live part A[0..Count) stays sorted, which BinarySearch and TruncateIndex rely
    /// on. Capacity starts at 4 and doubles.
    /// </summary>
    internal sealed class PosList { public int[] A = []; public int Count;
        public int this[int i] => A[i];
        /// <summary>
        /// TruncateIndex can lower Count directly; later Adds then overwrite the stale slots beyond
        /// it.
        /// </summary>
        public void Add(int pos) { if (Count == A.Length) Array.Resize(ref A, Math.Max(4, A.Length * 2)); A[Count++] = pos; }
        public void Compact() { if (A.Length != Count) Array.Resize(ref A, Count); }
        public int BinarySearch(int value) => Array.BinarySearch(A, 0, Count, value);
    }
    /// <summary>
    /// Each key sits in exactly one of these two dictionaries, because IndexAdd moves it to
    /// _indexMulti on its second position. This spares a list for every value seen once; both are
    /// null while no index exists.
    /// </summary>
    internal Dictionary<FactKey, int>? _indexSingle;        // значения, встретившиеся в одной позиции
    internal Dictionary<FactKey, PosList>? _indexMulti;     // значения, встретившиеся в нескольких позициях
    /// <summary>
    /// Counts records appended to a built index since the last build or compaction; DoSearch
    /// compacts the lists once it passes a million.
    /// </summary>
    private int _indexAppends;
    internal bool _fastFactsEnabled;                    // файл fastfact в рабочей папке

    /// <summary>
    /// Truncating numbers with ToReal48 puts values that EqDouble treats as equal on the same key.
    /// Mapping zero to 0 keeps -0 and +0 on one key.
    /// </summary>
    private static FactKey MakeKey(int field, bool isStr, string s, double d)
        => isStr ? new FactKey(field, true, s ?? "", 0)
                 : new FactKey(field, false, "", BitConverter.DoubleToInt64Bits(d == 0 ? 0 : ToReal48(d))); // -0 = +0

    /// <summary>
    /// A third or later position goes into the existing list. The second position moves the key out
    /// of the single map into a new two-element list.
    /// </summary>
    private void IndexAdd(FactKey key, int pos)
    {
        if (_indexMulti!.TryGetValue(key, out var many)) { many.Add(pos); return; }
        if (_indexSingle!.TryGetValue(key, out var pos1)) { var list = new PosList(); list.Add(pos1); list.Add(pos); _indexMulti.Add(key, list); _indexSingle.Remove(key); }
        else _indexSingle.Add(key, pos);
    }

    /// <summary>
    /// A single hit is wrapped in a new one-element PosList so callers see one shape; null means
    /// the value occurs nowhere.
    /// </summary>
    private PosList? IndexGet(FactKey key)
        => _indexMulti!.TryGetValue(key, out var many) ? many
         : _indexSingle!.TryGetValue(key, out var pos) ? new PosList { A = [pos], Count = 1 }
         : null;

    /// <summary>
    /// Walks positions upward, which keeps every list sorted, then trims list capacity.
    /// </summary>
    internal void BuildSearchIndex()
    {
        _indexSingle = []; _indexMulti = [];
        for (int pos = 0; pos < _chain.Count; pos++) IndexFactFields(pos);
        foreach (var p in _indexMulti.Values) p.Compact();
        _indexAppends = 0;
    }

    /// <summary>
    /// The key uses the 0-based field number f, matching the k of DoSearch block elements.
    /// </summary>
    private void IndexFactFields(int pos)
    {
        var fields = _chain[pos].Fields;
        for (int f = 0; f < fields.Length; f++) { var (isStr, s, reals) = fields[f]; IndexAdd(MakeKey(f, isStr, s, reals), pos); }
    }

    private void ResetIndex() { _indexSingle = null; _indexMulti = null; _indexAppends = 0; }  // индекс достроится при первом поиске

    // Обрезка хвоста стека оставляет индекс точным: позиции ниже cut не сдвигаются.
    private void TruncateIndex(int cut)
    {
        if (_indexSingle is null) return;                               // индекса ещё не было
        // Singles at or above cut are collected first and removed afterwards, since removal during
        // enumeration is not allowed.
        foreach (var kv in _indexSingle) if (kv.Value >= cut) _indexTrash.Add(kv.Key);
        foreach (var k in _indexTrash) _indexSingle.Remove(k);
        _indexTrash.Clear();
        // Lists are sorted, so the index of the first position at or above cut becomes the new
        // Count. For example, [2,5,9] with cut 5 gives 1; with cut 6 BinarySearch returns ~2, so
        // Count becomes 2. Keys left with Count 0 stay in _indexMulti and yield an empty candidate
        // list.
        foreach (var p in _indexMulti!.Values) { int i = p.BinarySearch(cut); p.Count = i >= 0 ? i : ~i; }
        _indexAppends = 0;
    }

    // результаты последнего SEARCH
    public bool SearchSuccess { get; private set; }
    /// <summary>
    /// These three hold the date of the most recent match and are 0 when nothing matched.
    /// </summary>
    public int SearchYear { get; private set; }
    public int SearchMonth { get; private set; }
    public int SearchDay { get; private set; }
    public long Found { get; private set; }        // число найденных накладных
    public long Selected => _selectBuf.Count;      // число накладных в буфере выборки
    public bool SelectError { get; private set; }  // буфер выборки переполнен
    // общие
    public int Count => _chain.Count;

    /// <summary>
    /// Загрузка шаблонов из PROTO.RPT: каждая строка это элементы шаблона, каждый завершается '%'.
    /// Пустые строки и строки, начинающиеся с '*', пропускаются.
    /// </summary>
    public void LoadPrototypes(string workDirName)
    {
        // Prototype 1 is always the built-in entry with head "ta", so ProtoBegin tries it first.
        _protos.Clear(); _protos.Add(["ta", ",", ",", ",", ",", ","]);
        string path = Path.Combine(workDirName, "PROTO.RPT");
        if (!File.Exists(path)) return;
        foreach (var line in PasTextFile.ReadLines(path))
        {
            // IsEmptyS is also true for "", so line[0] is only read on a non-empty line.
            if (IsEmptyS(line) || line[0] == '*') continue;                   // пустая строка или комментарий
            var parts = new List<string>();
            string rest = line;
            bool complete = false;
            // Each '%' ends one element, trimmed of spaces, and text after the last '%' is
            // dropped; "ab % c%" gives ["ab", "c"].
            do
            {
                int idx = rest.IndexOf('%');
                if (idx < 0) { complete = true; break; }
                parts.Add(FullStrip(rest[..idx]));
                rest = rest[(idx + 1)..];
            } while (parts.Count <= 32);
            // Any of these ends the whole load while keeping the lines read before: 33 or more
            // elements, a line with no '%' at all (empty parts), or a head already loaded.
            if (!complete) return;                                             // слишком много элементов
            if (parts.Count == 0) return;
            foreach (var ex in _protos) if (ex[0] == parts[0]) return;         // повтор шаблона
            _protos.Add(parts.ToArray());
        }
    }

    /// <summary>BEGIN: номер (с 1) первого шаблона, совпавшего с префиксом; k = длина префикса.</summary>
    public int ProtoBegin(string s, out int k)
    {
        // Heads are tried in load order, so an earlier head that is a prefix of a later one wins.
        // With heads "ta" and "tax", "taxes" returns 1 with k = 2.
        for (int n = 0; n < _protos.Count; n++)
        {
            string head = _protos[n][0]; int h = head.Length;
            if (s.Length >= h && string.CompareOrdinal(s[..h], head) == 0) { k = h; return n + 1; }
        }
        k = 0; return 0;
    }

    /// <summary>CONTINUE: проверка префикса по n-му элементу шаблона pn; пустой элемент совпадает всегда.</summary>
    public bool ProtoContinue(string s, int pn, int n, out int k)
    {
        // pn and n are both 1-based. Any out-of-range pn or n yields an empty element, which
        // matches with k = 0.
        string tpl = pn is >= 1 && pn <= _protos.Count && n >= 1 && n <= _protos[pn - 1].Length
            ? _protos[pn - 1][n - 1] : "";
        if (tpl.Length == 0) { k = 0; return true; }                // элемента нет: совпадение с пустым префиксом
        if (s.Length >= tpl.Length && string.CompareOrdinal(s[..tpl.Length], tpl) == 0)
        { k = tpl.Length; return true; }
        k = 0; return false;
    }

    public string ProtoString(int pn) => pn is >= 1 && pn <= _protos.Count ? _protos[pn - 1][0] : "???";

    /// <summary>
    /// Загрузка накладных из FACTS.B: шапка с датой день.месяц.год, затем поля N=число и S=строка;
    /// пустая строка закрывает накладную.
    /// </summary>
    public void Load(string workDirName)
    {
        // Everything is reset before the file check, so a missing FACTS.B leaves an empty store
        // rather than stale records; the fastfact check is made once per load.
        _chain.Clear(); ResetIndex(); _fastFactsEnabled = File.Exists(Path.Combine(workDirName, "fastfact"));
        _current = -1; _fact1 = -1; _fact2 = -1; DropSelectBuffer();
        SearchSuccess = false; Found = 0;
        string path = Path.Combine(workDirName, "FACTS.B");
        if (!File.Exists(path)) return;

        // Fields of the record being read. The list is reused for each record, since StoreFact
        // copies it into a new array.
        var pending = new List<(bool IsStr, string S, double Val)>();
        int y = 0, m = 0, d = 0; bool haveHeader = false;
        foreach (var line in PasTextFile.ReadLines(path))
        {
            if (line.Length == 0)
            {
                if (haveHeader) StoreFact(y, m, d, pending);
                pending.Clear(); haveHeader = false;        // пустая строка без шапки пропускается
            }
            else if (!haveHeader)
            {
                // The header must be exactly three integers separated by dots, read as
                // day.month.year. Otherwise the load throws, keeping the records stored before it.
                var parts = line.Split('.');
                if (parts.Length != 3 || !int.TryParse(parts[0], out int dd)
                    || !int.TryParse(parts[1], out int mm) || !int.TryParse(parts[2], out int yy))
                    throw new InvalidDataException("Ошибка в FACTS.B (ddd/mmm/yyy)");
                (y, m, d) = (yy, mm, dd); haveHeader = true;
            }
            else if (line.StartsWith("N=", StringComparison.Ordinal))
            {
                // Numbers are parsed with Computer.ValPas; lines that start with neither "N=" nor
                // "S=" are ignored.
                double val = Computer.ValPas(line[2..], out bool ok);
                if (!ok) throw new InvalidDataException("Ошибка в FACTS.B (d)");
                pending.Add((false, "", val));
            }
            else if (line.StartsWith("S=", StringComparison.Ordinal))
                pending.Add((true, line[2..], SuperValue.V));            // строка без обрезки концевых пробелов
        }
        if (haveHeader) StoreFact(y, m, d, pending);                 // последняя накладная без пустой строки в конце
    }

    /// <summary>
    /// Empty strings never enter the table.
    /// </summary>
    internal string Intern(string s) => s.Length == 0 ? "" : _intern.TryGetValue(s, out var r) ? r : _intern[s] = s;

    /// <summary>Добавление накладной в конец стека.</summary>
    public FactRecord StoreFact(int year, int month, int day, IReadOnlyList<(bool IsStr, string S, double Val)> fields)
    {
        // N is the last record's N plus one, so numbers rise along the stack even after records
        // are removed from the middle.
        var f = new FactRecord
        {
            N = _chain.Count > 0 ? _chain[^1].N + 1 : 1,             // номера начинаются с 1
            Year = year, Month = month, Day = day,
            Fields = [.. fields.Select(t => new FactField(t.IsStr, t.IsStr ? Intern(t.S) : null, t.Val))],
        };
        // This label is what DoSearch compares with the first byte of a constant first block
        // element. Records whose first field is numeric or empty keep the default.
        if (fields.Count > 0 && fields[0].IsStr && fields[0].S.Length > 0)            // LBL: первый байт первого строкового поля
            f.Lbl = MilezoEncoding.Cp866.GetBytes(fields[0].S)[0];

        _chain.Add(f);
        // Appending at the end keeps every list sorted, so a built index stays exact without a
        // rebuild.
        if (_indexSingle is not null) { IndexFactFields(_chain.Count - 1); _indexAppends++; }   // индекс пополняется, если уже построен
        return f;
    }

    // --- achieving the desired pointer configuration ---
    public void Rewind()
    {
        // Switches DoSearch mode 0 back from the selection buffer to the stack.
        _searchInBuffer = false;
        RewindChain();
    }
    private void RewindChain()
    {
        SearchSuccess = false;
        // The range becomes the whole stack. On an empty stack all three are -1, so searches find
        // nothing.
        _current = _chain.Count > 0 ? 0 : -1; _fact1 = _chain.Count > 0 ? 0 : -1; _fact2 = _chain.Count - 1;
        _lastExtracted = null;
    }
    private void DropSelectBuffer()
    {
        // Also resets where mode 0 reads next in the buffer and forgets the record GetFactField
        // reads.
        _selectBuf.Clear(); _selectI = 0; _bufCurrent = null; _lastExtracted = null;
    }
    #region выборка SELECT
    private int _selectI = 0;                                        // номер следующей ячейки в выборке
    private bool _searchInBuffer;                                    // поиск идёт по буферу выборки
    private FactRecord? _bufCurrent;                                 // текущая накладная в буфере выборки
    private FactRecord? _lastExtracted;                              // накладная для GetFactField
    #endregion выборка SELECT

    public void RewindBuffer()
    {
        // Mode 0 searches after this read the buffer from its first record, with _selectI pointing
        // at the one after it.
        _searchInBuffer = true; SearchSuccess = false;
        if (_selectBuf.Count == 0) _bufCurrent = null;
        else { _selectI = 1; _bufCurrent = _selectBuf[0]; }      
        _lastExtracted = null;
    }
    public void RewindRange(double t1, double t2)
    {
        RewindRangeCore(t1, t2);
        _bufCurrent = _current >= 0 ? _chain[_current] : null;
    }
    private void RewindRangeCore(double t1, double t2)
    {
        RewindChain();
        if (_chain.Count == 0) return;
        // Dates come as numbers times 100. 5.07 becomes 507, that is month 5, day 7 of
        // CurrentYear. Anything above 1231 is yyyy.mmdd, read times 10000 as yyyymmdd with the
        // year taken from the leading digits.
        long a = PasOps.Round(t1 * 100), b = PasOps.Round(t2 * 100);     // ммдд или ггггммдд
        // Rounding absorbs binary error in t * 100; only values above 1231 are re-read with four
        // decimal places.
        if (a > 1231) a = PasOps.Round(t1 * 10000); if (b > 1231) b = PasOps.Round(t2 * 10000);
        long ya = a > 1231 ? a / 10000 : CurrentYear, yb = b > 1231 ? b / 10000 : CurrentYear;
        if (a > 1231) a -= ya * 10000; if (b > 1231) b -= yb * 10000;
        long md = a / 100, dd = a % 100, mm = b / 100, dd2 = b % 100;
        // A zero month or day in the start bound means the first, so t1 = 0 gives key
        // CurrentYear*10000 + 101.
        md = md == 0 ? 1 : md; dd = dd == 0 ? 1 : dd;
        long k1 = ya * 10000 + md * 100 + dd, k2 = yb * 10000 + mm * 100 + dd2;
        if (k2 < k1) { _current = -1; _fact1 = -1; _fact2 = -1; return; } // интервал пуст
        int p1 = -1, p2 = -1;
        // The scan does not assume sorted dates: p1 is the first position dated at or after k1, p2
        // the last dated at or before k2, and every position between them is in range.
        for (int p = 0; p < _chain.Count; p++)
        {
            long key = _chain[p].Year * 10000L + _chain[p].Month * 100 + _chain[p].Day;
            if (key >= k1 && p1 < 0) p1 = p;
            if (key <= k2) p2 = p;
        }
        // The range is also empty when no record qualifies on either side.
        if (p1 < 0 || p2 < 0 || p1 > p2) { _current = -1; _fact1 = -1; _fact2 = -1; return; }
        _fact1 = p1; _fact2 = p2; _current = p1;
    }

    // --- поиск ---
    //  mode: 0 поиск вперёд (после RewindBuffer по буферу выборки), 1 сумма по найденным, 2 поиск назад,
    //        3 удаление найденных, 4 удаление найденных с конца, 5 выборка в буфер
    public void DoSearch(IReadOnlyList<SearchElem> block, int mode, VarBlock vars)
    {
        // Modes 1, 3 and 5 scan the whole range from _fact1, and modes 2 and 4 scan backwards from
        // _fact2. Only mode 0 continues from the saved cursor; all the others restore _current
        // afterwards, so mode 2 always yields the last match in the range.
        bool forTotal = mode == 1, forDelta = mode == 2, forLast = forDelta || mode == 4;
        bool forErase = mode is 3 or 4, forSelect = mode == 5;
        bool inBuffer = mode == 0 && _searchInBuffer;
        SearchSuccess = false;
        Found = 0; SearchYear = 0; SearchMonth = 0; SearchDay = 0;
        int c0 = _current, f10 = _fact1, f20 = _fact2;
        if (forTotal || mode == 3 || forSelect) _current = _fact1;
        else if (forLast) _current = _fact2;
        if (forSelect) { _selectBuf.Clear(); SelectError = false; }
        // -1 turns the label filter off.
        int lbl = -1;

        // Returns true only in modes 0 and 2 when the record matches, which ends the walk. Other
        // modes get false, so every record of the range is visited.
        bool Visit(FactRecord fact)
        {
            // Records erased by modes 3 and 4 (Active false) never match again.
            bool ok = fact.Active && (lbl < 0 || fact.Lbl == lbl);
            // The record is remembered before the field checks, so GetFactField can read a record
            // that then failed them.
            if (ok && block.Count > 0)
                _lastExtracted = fact;

            for (int k = 0; ok && k < block.Count; k++)
            {
                var el = block[k];
                // Block index k is the 0-based field number. V = 1 elements must equal the field,
                // and V = 0 elements receive it in the copy loop below.
                if (el.V != 1) continue;                                   // элементы-переменные не проверяются
                // A record shorter than the block reads as the string "NO ELEM" there. So a
                // constant "NO ELEM" matches missing fields, which is why the index lookup skips
                // such constants.
                var (fIsStr, fS, fReals) = k < fact.Fields.Length ? fact.Fields[k]
                    : new FactField(true, "NO ELEM", SuperValue.V);
                ok = el.IsStr ? (fIsStr && fS == el.S) : (!fIsStr && EqDouble(fReals, el.D));
            }
            if (!ok) return false;
            // Found counts every match of a full-range mode, and the date fields keep the last
            // match visited.
            Found++; SearchSuccess = true;
            SearchYear = fact.Year; SearchMonth = fact.Month; SearchDay = fact.Day;
            if (forSelect)
            {
                if (_selectBuf.Count < SelectLimit) _selectBuf.Add(fact);
                else SelectError = true;
            }
            for (int k = 0; k < block.Count; k++)                       // перенос полей в переменные
            {
                var el = block[k];
                if (el.V != 0 || k >= fact.Fields.Length) continue;
                var (fIsStr, fS, fReals) = fact.Fields[k];
                // Mode 1 accumulates. A string variable gets the field text appended, or an error
                // text if the field is a number; a numeric variable gets the value added, and a
                // string field adds 0.
                if (forTotal)
                {
                    double cur = vars.GetR(el.Var.Item1, el.Var.Item2);
                    if (SuperValue.Is(cur))                             // строковая переменная: склейка строк
                        vars.Set(el.Var.Item1, el.Var.Item2, SuperValue.V,
                            fIsStr ? vars.GetS(el.Var.Item1, el.Var.Item2) + fS : "ошибка total - число + стpока");
                    else vars.Set(el.Var.Item1, el.Var.Item2, cur + (fIsStr ? 0 : fReals), vars.GetS(el.Var.Item1, el.Var.Item2));
                }
                else if (fIsStr) vars.Set(el.Var.Item1, el.Var.Item2, SuperValue.V, fS);
                else vars.Set(el.Var.Item1, el.Var.Item2, fReals, vars.GetS(el.Var.Item1, el.Var.Item2));
            }
            if (forErase) fact.Active = false;
            return !(forTotal || forErase || forSelect);
        }

        // A constant first element narrows matches by record label, using its first CP866 byte; an
        // empty constant gives 0.
        if (block.Count > 0 && block[0].V == 1) lbl = block[0].S.Length == 0 ? 0 : MilezoEncoding.Cp866.GetBytes(block[0].S)[0];

        PosList? cands = null; bool indexable = false;      // кандидаты по самому редкому значению; каждый проверяется полным Visit
        // Each constant other than "NO ELEM" is looked up and the shortest list is kept. A value
        // missing from the index means no record can match, so an empty list ends the lookup.
        if (_fastFactsEnabled && !inBuffer)
            for (int k = 0; k < block.Count; k++)
                if (block[k].V == 1)
                {
                    var el0 = block[k];
                    if (!(el0.IsStr && el0.S == "NO ELEM"))
                    {
                        indexable = true;
                        if (_indexSingle is null) BuildSearchIndex();
                        else if (_indexAppends > 1000000) { foreach (var p in _indexMulti!.Values) p.Compact(); _indexAppends = 0; }
                        var list = IndexGet(MakeKey(k, el0.IsStr, el0.S, el0.D));
                        if (list is null) { cands = new PosList(); break; }
                        if (cands is null || list.Count < cands.Count) cands = list;
                    }
                }
        if (!indexable) cands = null;                                                        // индекс не применим: линейный просмотр

        if (inBuffer)                                              // поиск по буферу выборки
        {
            // The buffer walk stops at the first record whose N is past the N at the range end;
            // without a valid _fact2 it runs to the buffer end.
            long saved2Pos = _fact2 >= 0 && _fact2 < _chain.Count ? _chain[_fact2].N : long.MaxValue;
            var p = _bufCurrent;
            while (p is not null && p.N <= saved2Pos)
            {
                bool found = Visit(p);
                // p moves to the next buffer record before the break, so the next mode 0 call
                // resumes after the match.
                p = _selectI < _selectBuf.Count ? _selectBuf[_selectI++] : null;
                if (found) break;
            }
            _bufCurrent = p;
            _fact1 = f10; _fact2 = f20;
        }
        else if (cands is null)
        {
            while (_current >= 0 && _current < _chain.Count)
            {
                var fact = _chain[_current];
                // The range end is checked by record number N, not by position.
                if (!forLast && _fact2 >= 0 && fact.N > _chain[_fact2].N) break;   // вышли за конец диапазона
                // After a match, mode 0 leaves the cursor one past it, ready for the next call.
                if (Visit(fact))
                {
                    if (forDelta) _current--;
                    else _current++;
                    break;
                }
                _current += forLast ? -1 : 1;
                if (forLast && _fact1 >= 0 && _current < _fact1) break;             // вышли за начало диапазона
            }
        }
        else if (_current >= 0 && forLast)
        {                                                           // по кандидатам назад от _current до начала диапазона
            // Candidates are sorted, so the walk starts at the last candidate at or below
            // _current. With [3,8,12] and _current 10, BinarySearch gives ~2, then 2 - 1 = 1,
            // which is position 8.
            int lo = _fact1 >= 0 ? _fact1 : 0;
            int i = cands.BinarySearch(_current);
            if (i < 0) i = ~i - 1;
            for (; i >= 0; i--)
            {
                int pos = cands[i];
                if (pos < lo) break;
                _current = pos; if (Visit(_chain[pos])) { _current = pos - 1; break; }
            }
        }
        else if (_current >= 0)
        {                                                           // по кандидатам вперёд от _current до конца диапазона
            // Forward, the walk starts at the first candidate at or above _current. With [3,8,12]
            // and _current 9, ~2 gives index 2, which is position 12; positions past hi end it.
            int hi = _fact2 >= 0 ? _fact2 : _chain.Count - 1;
            int i = cands.BinarySearch(_current);
            if (i < 0) i = ~i;
            for (; i < cands.Count; i++)
            {
                int pos = cands[i];
                if (pos > hi) break;
                _current = pos; if (Visit(_chain[pos])) { _current = pos + 1; break; }
            }
        }
        if (forTotal || forLast || forErase || forSelect) _current = c0;
        _fact1 = f10; _fact2 = f20;
    }

    /// <summary>
    /// k is 1-based here, unlike in DoSearch, and out-of-range numbers read as "NO ELEM". Each call
    /// also updates _lastExtracted, so sorting changes what GetFactField reads.
    /// </summary>
    private FactField ExtractField(FactRecord fact, int k)
    {
        _lastExtracted = fact;
        if (k < 1 || k > fact.Fields.Length) return new FactField(true, "NO ELEM", SuperValue.V);
        return fact.Fields[k - 1];
    }

    private bool CompareSelectedFacts(int k, FactRecord p1, FactRecord p2, bool reverse)
    {
        var a = ExtractField(p1, k);
        var b = ExtractField(p2, k);
        // Two numbers compare by value. A string against a number compares the string with the
        // CPrintf.Fixed(value, 17, 2) text.
        if (!a.IsStr && !b.IsStr) return reverse ? a.D > b.D : a.D < b.D;
        string s1 = a.IsStr ? a.S : CPrintf.Fixed(a.D, 17, 2);
        string s2 = b.IsStr ? b.S : CPrintf.Fixed(b.D, 17, 2);
        int cmp = CompareCp866(s1, s2);
        return reverse ? cmp > 0 : cmp < 0;
    }

    /// <summary>
    /// Byte-wise comparison of the CP866 encodings, where a proper prefix sorts first: "AB" before
    /// "ABC".
    /// </summary>
    private static int CompareCp866(string a, string b)
    {
        byte[] x = MilezoEncoding.Cp866.GetBytes(a);
        byte[] y = MilezoEncoding.Cp866.GetBytes(b);
        int n = Math.Min(x.Length, y.Length);
        for (int i = 0; i < n; i++)
            if (x[i] != y[i]) return x[i] - y[i];
        return x.Length - y.Length;
    }
    /// <summary>Сортировка буфера выборки по полю k (быстрая сортировка без рекурсии); строки сравниваются побайтно в CP866.</summary>
    public void SortBuffer(int k, bool reverse)
    {
        // E maps the sort's 1-based indexes to the 0-based buffer.
        FactRecord E(int u) => _selectBuf[u - 1];
        int M = _selectBuf.Count;
        if (M <= 1) return;
        int up = 1;
        // Explicit stack of pending (left, right) subranges in slots 1..2000; it starts with the
        // whole buffer, and pushing past slot 2000 throws.
        var l = new int[2001]; var r = new int[2001];
        l[1] = 1; r[1] = M;
        do
        {
            int i = l[up], iv = r[up];
            up--;
            do
            {
                // The pivot is the middle record taken as a reference, so later swaps do not
                // change it.
                int ii = i, jj = iv; var q = E((i + iv) / 2);
                do
                {
                    while (CompareSelectedFacts(k, E(ii), q, reverse) && ii < M) ii++;
                    while (CompareSelectedFacts(k, q, E(jj), reverse) && jj > 1) jj--;
                    if (ii <= jj) { (_selectBuf[ii - 1], _selectBuf[jj - 1]) = (_selectBuf[jj - 1], _selectBuf[ii - 1]);
                        ii++; jj--; }
                } while (ii <= jj);
                // The right part is pushed and the left part is sorted next by narrowing iv to jj.
                if (ii < iv)
                {
                    up++; if (up > 2000) throw new InvalidOperationException("Недостаточное значение M");
                    l[up] = ii; r[up] = iv;
                }
                iv = jj;
            } while (i < iv);
        } while (up != 0);
        // Records have moved, so buffer reading restarts from the first.
        if (_searchInBuffer) RewindBuffer();
    }

    /// <summary>Поле с номером r последней просмотренной накладной; 0 даёт число полей; нет накладной или поля — NO ELEM.</summary>
    public (double N, string S) GetFactField(double r)
    {
        if (_lastExtracted is null) return (SuperValue.V, "NO ELEM");
        int c = _lastExtracted.Fields.Length;
        // For a record with 3 fields: r = 2 gives field 2, r = 0 gives (3, ""), and r = 4 or -1
        // gives NO ELEM. Numbers come back as (value, "") and strings as (SuperValue.V, text).
        if (r < -0.1 || r > c + 1.1) return (SuperValue.V, "NO ELEM");
        int k = (int)PasOps.Round(r);
        if (k == 0) return (c, "");
        if (k > c) return (SuperValue.V, "NO ELEM");
        var (kIsStr, kS, kReals) = _lastExtracted.Fields[k - 1];
        return kIsStr ? (SuperValue.V, kS) : (kReals, "");
    }
    #region реального числа
    /// <summary>Сравнение с точностью Real48 (39 бит мантиссы).</summary>
    private static bool EqDouble(double x, double y) => ToReal48(x) == ToReal48(y);
    /// <summary>
    /// Writes |x| as frac·2^e with frac in (0.5, 1], cuts frac to 39 bits toward zero and rescales;
    /// zero, NaN and infinities pass through. For 1.0, e is 0 and frac is 1, so it is unchanged.
    /// </summary>
    private static double ToReal48(double x)
    {
        if (x == 0 || double.IsNaN(x) || double.IsInfinity(x)) return x;
        double sign = x < 0 ? -1 : 1;
        double a = Math.Abs(x);
        int e = (int)Math.Ceiling(Math.Log2(a));                   // a = frac * 2^e
        double frac = a / Math.Pow(2, e);
        frac = Math.Floor(frac * (1L << 39)) / (1L << 39);         // мантисса 39 бит
        return sign * frac * Math.Pow(2, e);
    }
    #endregion

    private static bool IsEmptyS(string S) => S.All(c => c == ' ');   // EmptyS: только пробелы
    private static string FullStrip(string s) => s.Trim(' ');          // обрезка пробелов с обеих сторон

    // текущий год для дат без года в RewindRange
    public int CurrentYear { get; set; }
    /// <summary>Удалить накладные начиная с 1.1.year.</summary>
    public void ClearYear(int year)
    {
        bool FromYear(FactRecord f) => f.Year > year || (f.Year == year && (f.Month > 1 || (f.Month == 1 && f.Day >= 1)));
        int first = _chain.FindIndex(FromYear);
        if (first >= 0)
        {
            // If no earlier-dated record follows the first match, the matches form the tail and
            // truncation keeps the index exact. Otherwise removal from the middle shifts
            // positions, so the index is dropped.
            bool trailing = _chain.FindIndex(first + 1, f => !FromYear(f)) >= 0;
            if (!trailing) { _chain.RemoveRange(first, _chain.Count - first); TruncateIndex(first); }    // удаляется хвост стека
            else { _chain.RemoveAll(FromYear); ResetIndex(); }
        }
        // Cursor and range become -1, so searches find nothing until the next Rewind.
        _current = -1; _fact1 = -1; _fact2 = -1; DropSelectBuffer();
    }

    /// <summary>Удалить накладные от даты day.month.year до конца стека.</summary>
    public void ClearFrom(int year, int month, int day)
    {
        // Everything from the first record dated on or after the given date is cut, including
        // later records dated earlier.
        int first = _chain.FindIndex(f => f.Year > year || (f.Year == year && (f.Month > month || (f.Month == month && f.Day >= day))));
        if (first >= 0) { _chain.RemoveRange(first, _chain.Count - first); TruncateIndex(first); }
        _current = -1; _fact1 = -1; _fact2 = -1; DropSelectBuffer();
    }

    /// <summary>Снимок стека накладных вместе с флагами активности.</summary>
    public sealed class FactsSnapshot
    {
        /// <summary>
        /// Holds the same record objects as the stack. Only the Active flags are copied, since
        /// erasing searches change them in place.
        /// </summary>
        internal FactRecord[] Chain = [];
        internal bool[] Active = [];
    }

    public FactsSnapshot SnapshotChain()
    {
        var active = new bool[_chain.Count];
        for (int i = 0; i < _chain.Count; i++) active[i] = _chain[i].Active;
        return new FactsSnapshot { Chain = _chain.ToArray(), Active = active };
    }

    public void RestoreChain(FactsSnapshot snapshot)
    {
        _chain.Clear();
        _chain.AddRange(snapshot.Chain);
        // Flags are restored onto the shared records, and the index is dropped because the
        // contents may differ.
        for (int i = 0; i < _chain.Count; i++) _chain[i].Active = snapshot.Active[i];
        ResetIndex();
        _current = -1; _fact1 = -1; _fact2 = -1; DropSelectBuffer();
    }

    public FactRecord this[int index] => _chain[index];

    // Запись активных накладных в FACTS.E в формате FACTS.B.
    public void SaveFactsE(string workDirName)
    {
        // Each line is encoded in CP866 with a CRLF ending.
        void WriteLine(FileStream stream, string line) => stream.Write(MilezoEncoding.Cp866.GetBytes(line + "\r\n"));
        try
        {
            using var fs = new FileStream(Path.Combine(workDirName, "FACTS.E"), FileMode.Create, FileAccess.Write);
            foreach (var f in _chain)
            {
                if (!f.Active) continue;
                // Uses the day.month.year header, field lines and closing blank line that Load
                // parses.
                WriteLine(fs, $"{f.Day}.{f.Month}.{f.Year}");
                foreach (var (isStr, s, reals) in f.Fields)
                    WriteLine(fs, isStr ? "S=" + s : "N=" + CPrintf.Scientific14(reals));
                WriteLine(fs, "");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* ошибки записи игнорируются */ }
    }
}
