namespace Milezo.Core.Accounting;

using System.IO;
using Milezo.Core.CompUnit;
using Milezo.Core.Indexes;

/// <summary>
/// In-memory values of the form language's SET and PLUS (EXTRA.B / EXTRA.E), kept per key, month
/// and day and read back by SET.
/// </summary>
public sealed class ExtraStore {
    private readonly Dictionary<string, YearEntry> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _intern = new(StringComparer.Ordinal);
    private int _orderCounter;
    internal Dictionary<string, YearEntry> Entries => _byKey;
    internal int OrderCounter { get => _orderCounter; set => _orderCounter = value; }

    internal string InternForImage(string s) {
        // All empty strings collapse to one shared instance so they never enter the cache.
        if (s.Length == 0) return "";
        if (_intern.TryGetValue(s, out var cached)) return cached;
        _intern.Add(s, s);
        return s;
    }

    private string Intern(string s) {
        if (s.Length == 0) return "";
        if (_intern.TryGetValue(s, out var cached)) return cached;
        _intern.Add(s, s);
        return s;
    }


    /// <summary>Replaces spaces with underscores, so a key's prefix holds no space before its account name.</summary>
    public static string RepSpa(string s) => s.Replace(' ', '_');

    /// <summary>Switches an entry from its single year value (month 0) to the per-month buckets 0..12.</summary>
    private static void Expand(YearEntry vy) {
        var months = new ValueEntry[13][];
        // A null signature marks a never-set Single, so only a real year value moves into month 0.
        if (vy.Single.S is not null) months[0] = [vy.Single];
        vy.Months = months;
        vy.Single = default;
    }

    public void SetValue(string af, string s, double n, int m, int d) {
        var entry = new ValueEntry { D = d, N = n, S = Intern(s) };
        if (!_byKey.TryGetValue(af, out var vy)) {
            vy = new YearEntry { Order = _orderCounter++ };
            _byKey.Add(af, vy);
            if (m == 0) {
                vy.Single = entry;
                return;
            }
            vy.Single = default;
            Expand(vy);
            vy.Months![m] = [entry];
            return;
        }
        if (vy.Months is null) {
            // A year value is replaced in place only for the same day; a different day or any
            // month forces the switch to buckets.
            if (m == 0 && vy.Single.D == d) {
                vy.Single = entry;
                return;
            }
            Expand(vy);
        }
        var months = vy.Months!;
        var prev = months[m];
        // One entry per (key, day): a later write the same day replaces; a later day prepends (newest first).
        if (prev is null) {
            months[m] = [entry];
            return;
        }
        if (prev[0].D == d) {
            // The bucket is cloned and not written into, because SnapshotMonths copies only the
            // outer array and shares the inner buckets.
            var replaced = (ValueEntry[])prev.Clone();
            replaced[0] = entry;
            months[m] = replaced;
            return;
        }
        var fresh = new ValueEntry[prev.Length + 1];
        fresh[0] = entry;
        Array.Copy(prev, 0, fresh, 1, prev.Length);
        months[m] = fresh;
    }

    public bool TryGetValue(string af, int m, int d, out double n, out string s) {
        n = 0;
        s = "";
        if (!_byKey.TryGetValue(af, out var vy)) return false;
        if (vy.Months is null) {
            // Without buckets the only value is the year one; it matches any day of a real month
            // and the given day in month 0.
            if (vy.Single.S is null || vy.Single.D > (m == 0 ? d : 31)) return false;
            n = vy.Single.N;
            s = vy.Single.S!;
            return true;
        }
        // Searching walks backward: the asked month up to day d, then every earlier month down to
        // 0 in full, taking the first entry not later than the day.
        for (; ; m--, d = 31) {
            var bucket = vy.Months[m];
            if (bucket is not null) {
                foreach (var e in bucket) {
                    // Buckets are newest-day first, so the first entry not later than the day is
                    // the latest valid one.
                    if (e.D <= d) {
                        n = e.N;
                        s = e.S!;
                        return true;
                    }
                }
            }
            if (m <= 0) break;
        }
        return false;
    }

    public void ClearMonth(int m) {
        foreach (var vy in _byKey.Values) if (vy.Months is not null) vy.Months[m] = null;
    }

    /// <summary>
    /// <c>ExtraClear_pro</c>: drops every <c>(digits, ' %')</c> key — the per-account auto-set flags
    /// (<c>Main_off … % </c>, <c>Main_zero … % </c>, <c>Main_in … % </c>) — so a new month re-derives them;
    /// all other values survive.
    /// </summary>
    public void ClearPro() {
        var doomed = new List<string>();
        foreach (var key in _byKey.Keys) if (IsProKey(key)) doomed.Add(key);
        foreach (var key in doomed) _byKey.Remove(key);
    }

    /// <summary>A copy of the store's month data (not the alphabetical trie), for a TRUE RETURN snapshot.</summary>
    public ExtraSnapshot SnapshotMonths() {
        var s = new ExtraSnapshot();
        foreach (var (key, vy) in _byKey)
            s.Months[key] = new YearEntry {
                Months = vy.Months is null ? null : (ValueEntry[][])vy.Months.Clone(), Single = vy.Single, Order = vy.Order
            };
        return s;
    }

    /// <summary>Undo later SetValue changes: restore stored month data to a snapshot (used by TRUE RETURN).</summary>
    public void RestoreMonths(ExtraSnapshot snapshot) {
        var remove = new List<string>();
        foreach (var (key, vy) in _byKey) {
            if (snapshot.Months.TryGetValue(key, out var saved)) {
                // Order survives the restore, so key order in the EXTRA.E trie write is not
                // changed by an undo.
                vy.Months = saved.Months;
                vy.Single = saved.Single;
            } else
                remove.Add(key);
        }
        foreach (var key in remove) _byKey.Remove(key); // keys created after the snapshot
    }

    public void Load(string workDirName) {
        const bool refmode = true;
        var path = Path.Combine(workDirName, "EXTRA.B");
        if (!File.Exists(path)) return;
        foreach (var raw in PasTextFile.ReadLines(path)) {
            // The key runs through the second space-separated word; the tag follows after exactly
            // one space.
            if (raw.Length <= 1) continue;
            int i = 0;
            while (i < raw.Length && raw[i] != ' ') i++;
            while (i < raw.Length && raw[i] == ' ') i++;
            while (i < raw.Length && raw[i] != ' ') i++;
            var af = raw[..i];
            var tag = i + 2 < raw.Length ? raw.Substring(i + 1, 2) : "";
            var v = i + 3 <= raw.Length ? raw[(i + 3)..] : "";
            if (tag == "S=") {
                SetValue(af, v, SuperValue.V, 0, 0);
                continue;
            }
            while (v.Length > 0 && v[0] == ' ') v = v[1..];
            double n = Computer.ValPas(v, out bool ok);
            // Text that does not parse as a number stores 0, which SaveExtraE later drops.
            SetValue(af, "", refmode && ok ? n : 0, 0, 0);
        }
    }

    /// <summary>
    /// Every stored value as (key, month, day, signature, number) — month 0 is the year value.
    /// </summary>
    public IEnumerable<(string Key, int Month, int Day, string Sig, double Num)> DumpAll() {
        foreach (var (key, vy) in _byKey) {
            if (vy.Months is null) {
                if (vy.Single.S is not null) yield return (key, 0, vy.Single.D, vy.Single.S, vy.Single.N);
                continue;
            }
            for (int m = 0; m <= 12; m++) {
                var bucket = vy.Months[m];
                if (bucket is null) continue;
                foreach (var e in bucket) yield return (key, m, e.D, e.S!, e.N);
            }
        }
    }

    /// <summary>
    /// True auto-set flags of <c>ExtraClear_pro</c>: a final <c>%</c> preceded by a space
    /// (<c>Main_zero Dpct% </c>) — a user variable merely ending in <c>%</c> is NOT one.
    /// </summary>
    private static bool IsProKey(string af) => af.Length >= 2 && af[^1] == '%' && af[^2] == ' ';

    /// <summary>
    /// Adds a key to the <c>ExtraE_trie</c> trie exactly as <c>Tree_add</c> does: each byte searches
    /// its sibling list; a NEW node is prepended at the head of that list, so siblings end up newest
    /// first — the order <c>ExtraE_writeMem</c> later walks the trie in.
    /// </summary>
    private static void TrieAdd(ref TrieNode? trie, string key) {
        var keyBytes = MilezoEncoding.Cp866.GetBytes(key);
        if (keyBytes.Length == 0) return;
        int i = 0;
        // A null trie is read as an empty sibling list, so the first key starts a new root list.
        TrieNode p = trie!, q = null!;
        for (;;) {
            TrieNode? lead = p;
            while (lead is not null && lead.C != keyBytes[i]) lead = lead.Sibling;
            if (lead is null) {
                // The new node takes the whole current sibling list as its Sibling, becoming the
                // new head.
                lead = new TrieNode { C = keyBytes[i], Sibling = p }; // insert at head
                if (q is null) trie = lead;
                else q.Child = lead;
            }
            i++;
            if (i >= keyBytes.Length) {
                lead.Complete = true;
                break;
            }
            q = lead;
            p = lead.Child!;
        }
    }

    /// <summary>Walks the trie depth-first (child first, then siblings), appending every complete key in the <c>ExtraE_writeMem</c> order.</summary>
    private static void TrieCollect(string prefix, TrieNode? node, List<string> output) {
        for (; node is not null; node = node.Sibling) {
            // Each byte decodes alone, so the CP866 single-byte encoding gives back the original
            // character.
            var extended = prefix + MilezoEncoding.Cp866.GetString(new[] { node.C });
            if (node.Complete) output.Add(extended);
            TrieCollect(extended, node.Child, output);
        }
    }

    /// <summary>CP866 bytewise comparison (<c>String_compare</c> uses the null-terminated bytes).</summary>
    private static int CompareCp866(string a, string b) {
        var ab = MilezoEncoding.Cp866.GetBytes(a ?? "");
        var bb = MilezoEncoding.Cp866.GetBytes(b ?? "");
        int n = Math.Min(ab.Length, bb.Length);
        // A strict prefix sorts first: "AB" comes before "ABC".
        for (int i = 0; i < n; i++) if (ab[i] != bb[i]) return ab[i] - bb[i];
        return ab.Length - bb.Length;
    }

    public void SaveExtraE(string workDirName, bool newIndexMode) {
        var keys = new List<string>();
        if (newIndexMode) {
            // ExtraE_writeMem: straightforward alphabetical order.
            keys.AddRange(_byKey.Keys.Where(k => !IsProKey(k)));
            keys.Sort(CompareCp866);
        } else {
            // ExtraE_trie_fill inserts keys in ascending Ord (order) order; ExtraE_writeMem
            // then walks the trie newest-node-first within each sibling level (Tree_add).
            var ordered = new List<(string Key, int Order)>();
            foreach (var (key, vy) in _byKey) if (!IsProKey(key)) ordered.Add((key, vy.Order));
            ordered.Sort((a, b) => a.Order.CompareTo(b.Order));

            TrieNode? trie = null;
            foreach (var (key, _) in ordered) TrieAdd(ref trie, key);

            TrieCollect("", trie, keys);
        }

        try {
            using var stream = new FileStream(Path.Combine(workDirName, "EXTRA.E"), FileMode.Create, FileAccess.Write);
            foreach (var s in keys) {
                // Month 12 day 31 takes the latest value of the year.
                TryGetValue(s, 12, 31, out var n, out var sig);
                // Values under 1e-11 in size, including zero and anything missing, are left out of
                // the file.
                if (Math.Abs(n) < 1e-11) continue;
                var line = SuperValue.Is(n) ? $"{s} S={sig}" : $"{s} N={CPrintf.Scientific14(n)}";
                var data = MilezoEncoding.Cp866.GetBytes(line + "\r\n");
                stream.Write(data);
            }
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal sealed class YearEntry {
        public ValueEntry[]?[]? Months;
        public ValueEntry Single;
        public int Order;
    }

    public sealed class ExtraSnapshot {
        internal Dictionary<string, YearEntry> Months { get; } = new(StringComparer.Ordinal);
    }

    private sealed class TrieNode {
        public bool Complete;
        public TrieNode? Child;
        public TrieNode? Sibling;
        public required byte C { get; init; }
    }

    internal struct ValueEntry {
        public int D;
        public double N;
        public string? S;
    }
}
