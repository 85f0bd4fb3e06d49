namespace Milezo.Core.Accounting;

using Milezo.Core.Trees;

/// <summary>
/// One pair in the cross (matrix) debit–credit chain.
/// </summary>
public sealed class CrossEntry {
    /// <summary>
    /// Thirteen slots so months 1..12 index directly and slot 0 stays addressable; a month outside
    /// 0..12 throws.
    /// </summary>
    private readonly double[] _body = new double[13];

    internal CrossEntry(string d, string c, int m, double s) {
        D = d;
        C = c;
        Mc = m;
        MCross = s;
    }

    public string D { get; }
    public string C { get; }
    public int Mc { get; internal set; }
    public double MCross { get; internal set; }
    public double LCross { get; internal set; }
    public CrossEntry? Next { get; internal set; }
    /// <summary>
    /// Starts with months 1..12 flagged, so FunCross skips every stored month until InitCrossMonth
    /// folds a real turnover into it and clears that month's bit.
    /// </summary>
    public ushort Zero { get; internal set; } = AccountMath.MyRange(1, 12);
    /// <summary>
    /// Up to eight links to ancestor-level pairs, filled only when the pair is first created with
    /// ret; IncCross walks them recursively.
    /// </summary>
    public CrossEntry?[] Links { get; } = new CrossEntry?[8];

    public double GetBody(int month) => _body[month];

    internal void SetBody(int month, double value) => _body[month] = value;
}

/// <summary>
/// The cross (matrix) chain of debit–credit pairs and the <c>Fun_Cross</c> summation.
/// </summary>
public sealed class CrossMatrix(AccountTree accounts) {
    private readonly Dictionary<string, CrossEntry> _byKey = new(StringComparer.Ordinal);
    private readonly List<CrossEntry> _chain = [];
    internal List<CrossEntry> Chain => _chain;
    internal Dictionary<string, CrossEntry> ByKey => _byKey;

    /// <summary>Number of distinct (debit, credit) pairs in the chain.</summary>
    public int Count => _chain.Count;

    /// <summary>
    /// Sum of the matrix turnover for the <c>d</c> × <c>c</c> account pair over months
    /// <paramref name="m1"/>..<paramref name="m2"/> (the Pascal <c>Fun_Cross</c>).
    /// </summary>
    public double FunCross(string d, string c, int m1, int m2) {
        if (d == "" || c == "") return 0;
        // The key is debit and credit joined by one space, so an account name containing a space
        // can collide with a different pair.
        if (!_byKey.TryGetValue($"{d} {c}", out var ce)) return 0;
        double s = 0;
        // Months still flagged in Zero hold no folded turnover and are skipped; the current
        // month's value comes from MCross instead.
        for (int m = m1; m <= m2; m++) if (!AccountMath.MyIn(m, ce.Zero)) s += ce.GetBody(m);
        // The live, not yet folded turnover counts only when its month lies in the range: with Mc
        // = 5, FunCross(d, c, 1, 4) leaves it out.
        if (ce.Mc >= m1 && ce.Mc <= m2) s += ce.MCross;
        return s;
    }

    /// <summary>
    /// Add a debit–credit pair (or merge with an existing one). With <paramref name="ret"/> also seed
    /// the links to the pairs of the upper-level parent accounts (the Pascal <c>AddCross_</c>).
    /// </summary>
    public CrossEntry? AddCross(string d, string c, int m, double s, bool ret) {
        // Links are collected before the pair itself is added, so the parent-level pairs enter the
        // chain ahead of the leaf pair.
        var links = new CrossEntry?[8];
        if (ret) {
            var nd = accounts.Find(d); var nc = accounts.Find(c);
            if (nd is not null && nc is not null) {
                // A parent equal to the tree root marks a top-level account; each branch adds only
                // the ancestor pairs that exist for that depth, and a deeper chain is taken to
                // reach a grandparent.
                bool dRoot = ReferenceEquals(nd.Parent, accounts.Root), cRoot = ReferenceEquals(nc.Parent, accounts.Root);
                if (dRoot && cRoot) {
                    links[0] = AddCross(nd.Parent!.Name1, c, m, s, false); links[1] = AddCross(d, nc.Parent!.Name1, m, s, false);
                    links[2] = AddCross(nd.Parent.Name1, nc.Parent.Name1, m, s, false);
                } else if (!dRoot && cRoot) {
                    links[0] = AddCross(d, nc.Parent!.Name1, m, s, false); links[1] = AddCross(nd.Parent!.Name1, nc.Parent!.Parent!.Name1, m, s, false);
                    links[2] = AddCross(nd.Parent.Name1, c, m, s, false); links[3] = AddCross(nd.Parent.Parent!.Name1, c, m, s, false);
                    links[4] = AddCross(nd.Parent.Parent.Name1, nc.Parent.Name1, m, s, false);
                } else if (dRoot && !cRoot) {
                    links[0] = AddCross(d, nc.Parent!.Name1, m, s, false); links[1] = AddCross(d, nc.Parent!.Parent!.Name1, m, s, false);
                    links[2] = AddCross(nd.Parent!.Name1, c, m, s, false); links[3] = AddCross(nd.Parent.Name1, nc.Parent!.Name1, m, s, false);
                    links[4] = AddCross(nd.Parent.Name1, nc.Parent.Parent!.Name1, m, s, false);
                } else {
                    links[0] = AddCross(d, nc.Parent!.Name1, m, s, false); links[1] = AddCross(d, nc.Parent!.Parent!.Name1, m, s, false);
                    links[2] = AddCross(nd.Parent!.Name1, c, m, s, false); links[3] = AddCross(nd.Parent.Parent!.Name1, c, m, s, false);
                    links[4] = AddCross(nd.Parent.Name1, nc.Parent!.Name1, m, s, false); links[5] = AddCross(nd.Parent.Name1, nc.Parent.Parent!.Name1, m, s, false);
                    links[6] = AddCross(nd.Parent.Parent!.Name1, nc.Parent.Name1, m, s, false); links[7] = AddCross(nd.Parent.Parent.Name1, nc.Parent.Parent.Name1, m, s, false);
                }
            }
        }
        // This check comes after the ancestor seeding, so an empty name still lets parent pairs be
        // added while the pair itself is refused.
        if (d == "" || c == "") return null;
        string key = $"{d} {c}";
        // Merging adds the amount and moves the month to m, but keeps the links of the first
        // creation; a later ret call adds no new links.
        if (_byKey.TryGetValue(key, out var e)) { e.MCross += s; e.Mc = m; return e; }
        var fresh = new CrossEntry(d, c, m, s);
        if (ret) Array.Copy(links, fresh.Links, 8);
        _byKey.Add(key, fresh);
        // Next mirrors list order, so the chain stays walkable both by index and by link.
        if (_chain.Count > 0) _chain[^1].Next = fresh;
        _chain.Add(fresh);
        return fresh;
    }

    /// <summary>Distribute <paramref name="s"/> to the current month <paramref name="m"/> over an entry and its links.</summary>
    public void IncCross(CrossEntry entry, int m, double s) {
        entry.MCross += s; entry.Mc = m;
        // Links of linked entries are followed too; the recursion only ends because ancestor pairs
        // are added with ret false and carry no links.
        foreach (var link in entry.Links) if (link is not null) IncCross(link, m, s);
    }

    /// <summary>Fold the previous month's cross into history when a new month starts (global Pascal <c>InitCross</c>).</summary>
    public void InitCrossMonth(int m) {
        foreach (var ce in _chain) {
            // Only a turnover from an older month is folded; with Mc already equal to m, the
            // amount is discarded by the reset below.
            if (ce.Mc != m && ce.MCross != 0) {
                ce.SetBody(ce.Mc, ce.MCross);
                // Clearing the month's bit makes FunCross start reading the folded body value for
                // that month.
                ce.Zero = (ushort)(ce.Zero & ~(1 << ce.Mc));
            }
            // The new month is flagged as empty in the history, since its turnover is carried in
            // MCross until the next fold.
            ce.Zero = (ushort)(ce.Zero | (1 << m)); ce.MCross = 0; ce.LCross = 0; ce.Mc = m;
        }
    }

    /// <summary>Reset the whole matrix (global Pascal <c>ClearCross</c>).</summary>
    public void Clear() { _byKey.Clear(); _chain.Clear(); }

    /// <summary>Opaque copy of the chain and its entries' values, used by the TRUE RETURN txn snapshot.</summary>
    public CrossSnapshot Snapshot() {
        // Entry references are kept and not cloned: Restore relies on the first entries of the
        // chain still being these same objects.
        var s = new CrossSnapshot { Entries = [.. _chain], States = new CrossSnapshot.EntryState[_chain.Count] };
        for (int i = 0; i < _chain.Count; i++) {
            var ce = _chain[i];
            double[] body = new double[13];
            for (int j = 0; j <= 12; j++) body[j] = ce.GetBody(j);
            s.States[i] = new CrossSnapshot.EntryState {
                Zero = ce.Zero, Mc = ce.Mc, MCross = ce.MCross, LCross = ce.LCross, Body = body,
            };
        }
        return s;
    }

    /// <summary>Restore the chain to a prior snapshot (TRUE RETURN / error undo).</summary>
    public void Restore(CrossSnapshot snapshot) {
        // Pairs added after the snapshot sit at the tail and are unregistered from the key map
        // before the list is cut.
        for (int i = snapshot.Entries.Length; i < _chain.Count; i++) _byKey.Remove($"{_chain[i].D} {_chain[i].C}");
        _chain.RemoveRange(snapshot.Entries.Length, _chain.Count - snapshot.Entries.Length);
        if (_chain.Count > 0) _chain[^1].Next = null;
        for (int i = 0; i < snapshot.Entries.Length; i++) {
            var ce = _chain[i];
            // Links and Next of the kept entries are not saved; a merge into a kept pair after the
            // snapshot is undone only through its values.
            ref var st = ref snapshot.States[i];
            ce.Zero = st.Zero; ce.Mc = st.Mc; ce.MCross = st.MCross; ce.LCross = st.LCross;
            for (int j = 0; j <= 12; j++) ce.SetBody(j, st.Body[j]);
        }
    }

    public sealed class CrossSnapshot {
        internal CrossEntry[] Entries = [];
        internal EntryState[] States = [];

        internal struct EntryState {
            public ushort Zero;
            public int Mc;
            public double MCross, LCross;
            public double[] Body;
        }
    }
}
