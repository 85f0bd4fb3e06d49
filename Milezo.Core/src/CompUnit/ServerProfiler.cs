/*
 * Sampling profiler: one shared background thread measures elapsed time in whole milliseconds and
 * charges it to every live ServerProfiler. Each profiler charges the time to the state its
 * executing thread last published: the current command node, the user-area flag, the balance phase
 * and, in phase 9, the current program's coefficient totals. The execution side calls
 * ProgramStarted, then BeforeCommand per command, then AfterRun, and brackets user code with
 * BeginUserArea and EndUserArea. Capture and Restore copy all counters, including per-node ticks,
 * to and from a ServerProfilerSnapshot, and Reset zeroes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Milezo.Core.CompUnit;

public sealed class ServerProfiler : IDisposable
{
    /// <summary>
    /// Started once by the first enabled profiler and shared by all later instances; its loop never
    /// exits.
    /// </summary>
    private static Thread? _samplingThread;
    private static readonly object ProfilersLock = new();
    /// <summary>
    /// Weak references keep the sampler from holding profilers alive; collected or disposed entries
    /// are pruned during sampling.
    /// </summary>
    private static readonly List<WeakReference<ServerProfiler>> Profilers = new();
    /// <summary>
    /// Written by the executing thread and read by the sampler thread, hence the Volatile accesses.
    /// </summary>
    private CmdNode? _current;
    private string? _currentProgram;
    private int _userAreaActive;
    private int _stopping;
    private long _userAreaTicks;
    private long _userAreaBegin;
    private long _userAreaEnd;
    private long _balanceOperationCount;
    /// <summary>
    /// 0 means no phase; any other value indexes BalanceTicks, so it must stay within 0..11. Phase
    /// 9 also drives the coefficient totals.
    /// </summary>
    private int _balancePhase;
    /// <summary>
    /// Nodes whose tick fields this profiler may have written, kept so Reset can zero them.
    /// </summary>
    private readonly HashSet<CmdNode> _knownNodes = new();
    private readonly object _knownNodesLock = new();
    /// <summary>
    /// Indexed by the command character cast to byte, so only its low 8 bits count.
    /// </summary>
    public long[] CommandCounts { get; } = new long[256];
    public long[] FunctionCounts { get; } = new long[256];
    public long[] BalanceTicks { get; } = new long[12];
    private readonly Dictionary<string, long> _programRuns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrent because the sampler thread updates these totals while other threads read them.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _coefficientTotals = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _coefficientLibraryTotals = new(StringComparer.OrdinalIgnoreCase);

    public ServerProfiler(string workDirName)
    {
        // The marker file name is appended with no separator, so workDirName needs its own
        // trailing one.
        Enabled = !File.Exists(workDirName + "NOPROFIL");
        if (!Enabled) return;
        lock (ProfilersLock)
        {
            Profilers.Add(new WeakReference<ServerProfiler>(this));
            if (_samplingThread == null)
            {
                _samplingThread = new Thread(Sample) { IsBackground = true, Name = "MILEZO form profiler" };
                _samplingThread.Start();
            }
        }
    }

    public bool Enabled { get; }
    public long UserAreaTicks => Interlocked.Read(ref _userAreaTicks);
    public long UserAreaBegin => Interlocked.Read(ref _userAreaBegin);
    public long UserAreaEnd => Interlocked.Read(ref _userAreaEnd);
    public long BalanceOperationCount => Interlocked.Read(ref _balanceOperationCount);

    public void BeforeCommand(CmdNode node, bool readOnly)
    {
        if (!Enabled) return;
        // The flag on the node skips the lock after a node's first visit.
        if (!node.ProfileObserved)
        {
            lock (_knownNodesLock)
            {
                _knownNodes.Add(node);
                node.ProfileObserved = true;
            }
        }
        // The per-command and per-function counts only grow for calls made with readOnly set.
        if (readOnly)
        {
            CommandCounts[(byte)node.Cmd]++;
            if (node.Cmd == 'f')
            {
                int function = node.NFun;
                // FunctionCounts has 256 slots, so function numbers outside 0..255 are not
                // counted.
                if (function is >= 0 and <= byte.MaxValue) FunctionCounts[node.NFun]++;
            }
        }
        // Published last, so every millisecond the sampler sees from now on is charged to this
        // node.
        Volatile.Write(ref _current, node);
    }

    public void AfterRun()
    {
        // Clearing both fields stops idle time between runs from being charged to the last node or
        // program.
        Volatile.Write(ref _current, null);
        Volatile.Write(ref _currentProgram, null);
    }

    public void BeginUserArea()
    {
        // The begin and end counters move on each side of the flag and can be compared to find
        // unmatched calls.
        Interlocked.Increment(ref _userAreaBegin);
        Volatile.Write(ref _userAreaActive, 1);
    }

    public void EndUserArea()
    {
        Volatile.Write(ref _userAreaActive, 0);
        Interlocked.Increment(ref _userAreaEnd);
    }

    public void ProgramStarted(string name)
    {
        // Empty program names are neither counted nor made current.
        if (!Enabled || name.Length == 0) return;
        _programRuns[name] = ExecutionCount(name) + 1;
        Volatile.Write(ref _currentProgram, name);
    }

    public long ExecutionCount(string name) => _programRuns.TryGetValue(name, out long count) ? count : 0;

    public long CoefficientTotal(string name)
        => _coefficientTotals.TryGetValue(name, out long ticks) ? ticks : 0;

    public long CoefficientLibraryTotal(string name)
        => _coefficientLibraryTotals.TryGetValue(name, out long ticks) ? ticks : 0;

    public void SetBalancePhase(int phase) => Volatile.Write(ref _balancePhase, phase);

    public void OperationRebuilt() => Interlocked.Increment(ref _balanceOperationCount);

    /// <summary>
    /// Per-node ticks are stored as arrays in the order of each program's node list, so Restore
    /// must get lists in the same order.
    /// </summary>
    public ServerProfilerSnapshot Capture(
        IReadOnlyDictionary<(string Name, bool IsConstant), IReadOnlyList<CmdNode>> programs,
        FormProgram? library)
    {
        var snapshot = new ServerProfilerSnapshot
        {
            UserAreaTicks = UserAreaTicks,
            UserAreaBegin = UserAreaBegin,
            UserAreaEnd = UserAreaEnd,
            BalanceOperationCount = BalanceOperationCount,
            CommandCounts = (long[])CommandCounts.Clone(),
            FunctionCounts = (long[])FunctionCounts.Clone(),
            BalanceTicks = (long[])BalanceTicks.Clone(),
            ProgramRuns = new Dictionary<string, long>(_programRuns, StringComparer.OrdinalIgnoreCase),
            CoefficientTotals = new Dictionary<string, long>(_coefficientTotals, StringComparer.OrdinalIgnoreCase),
            CoefficientLibraryTotals = new Dictionary<string, long>(_coefficientLibraryTotals, StringComparer.OrdinalIgnoreCase),
            LibraryCoefficientTicks = library?.Commands.Select(n =>
                Interlocked.Read(ref n.ProfileCoefficientTicks)).ToArray() ?? Array.Empty<long>()
        };
        foreach (var (key, nodes) in programs)
        {
            snapshot.ProgramTicks[key] = nodes.Select(n => Interlocked.Read(ref n.ProfileTicks)).ToArray();
            snapshot.ProgramCoefficientTicks[key] = nodes
                .Select(n => Interlocked.Read(ref n.ProfileCoefficientTicks)).ToArray();
        }
        return snapshot;
    }

    /// <summary>
    /// Snapshot arrays must be at least as long as the live arrays (256, 256, 12), or Array.Copy
    /// throws.
    /// </summary>
    public void Restore(
        ServerProfilerSnapshot snapshot,
        IReadOnlyDictionary<(string Name, bool IsConstant), IReadOnlyList<CmdNode>> programs,
        FormProgram? library)
    {
        Interlocked.Exchange(ref _userAreaTicks, snapshot.UserAreaTicks);
        Interlocked.Exchange(ref _userAreaBegin, snapshot.UserAreaBegin);
        Interlocked.Exchange(ref _userAreaEnd, snapshot.UserAreaEnd);
        Interlocked.Exchange(ref _balanceOperationCount, snapshot.BalanceOperationCount);
        Array.Copy(snapshot.CommandCounts, CommandCounts, CommandCounts.Length);
        Array.Copy(snapshot.FunctionCounts, FunctionCounts, FunctionCounts.Length);
        Array.Copy(snapshot.BalanceTicks, BalanceTicks, BalanceTicks.Length);
        // Entries missing from the snapshot are dropped rather than kept.
        _programRuns.Clear();
        foreach (var (name, count) in snapshot.ProgramRuns) _programRuns[name] = count;
        _coefficientTotals.Clear();
        foreach (var (name, ticks) in snapshot.CoefficientTotals) _coefficientTotals[name] = ticks;
        _coefficientLibraryTotals.Clear();
        foreach (var (name, ticks) in snapshot.CoefficientLibraryTotals) _coefficientLibraryTotals[name] = ticks;
        foreach (var (key, nodes) in programs)
        {
            if (snapshot.ProgramTicks.TryGetValue(key, out long[]? ticks))
            {
                // Values are matched by index up to the shorter length; programs missing from the
                // snapshot keep their current node ticks.
                for (int i = 0; i < nodes.Count && i < ticks.Length; i++)
                    Interlocked.Exchange(ref nodes[i].ProfileTicks, ticks[i]);
            }
            if (snapshot.ProgramCoefficientTicks.TryGetValue(key, out long[]? coefficientTicks))
            {
                for (int i = 0; i < nodes.Count && i < coefficientTicks.Length; i++)
                    Interlocked.Exchange(ref nodes[i].ProfileCoefficientTicks, coefficientTicks[i]);
            }
        }
        if (library != null)
        {
            for (int i = 0; i < library.Commands.Count && i < snapshot.LibraryCoefficientTicks.Length; i++)
                Interlocked.Exchange(ref library.Commands[i].ProfileCoefficientTicks,
                    snapshot.LibraryCoefficientTicks[i]);
        }
        // Restored nodes join the known set, so Reset clears them even before they run.
        lock (_knownNodesLock)
        {
            foreach (var node in programs.Values.SelectMany(nodes => nodes).Concat(library?.Commands ?? Array.Empty<CmdNode>()))
            {
                _knownNodes.Add(node);
                node.ProfileObserved = true;
            }
        }
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _userAreaTicks, 0);
        Interlocked.Exchange(ref _userAreaBegin, 0);
        Interlocked.Exchange(ref _userAreaEnd, 0);
        Interlocked.Exchange(ref _balanceOperationCount, 0);
        Array.Clear(CommandCounts);
        Array.Clear(FunctionCounts);
        Array.Clear(BalanceTicks);
        _programRuns.Clear();
        _coefficientTotals.Clear();
        _coefficientLibraryTotals.Clear();
        // Only nodes that passed through BeforeCommand or Restore are cleared.
        lock (_knownNodesLock)
        {
            foreach (var node in _knownNodes)
            {
                Interlocked.Exchange(ref node.ProfileTicks, 0);
                Interlocked.Exchange(ref node.ProfileCoefficientTicks, 0);
            }
        }
    }

    /// <summary>
    /// Time is measured, not counted in sleeps, so a late wake-up still charges the real elapsed
    /// time.
    /// </summary>
    private static void Sample()
    {
        long previous = Stopwatch.GetTimestamp();
        long carry = 0;
        while (true)
        {
            long now = Stopwatch.GetTimestamp();
            carry += Stopwatch.GetElapsedTime(previous, now).Ticks;
            previous = now;
            // The remainder below one millisecond carries over. With 100 ns ticks, 27000 ticks
            // gives ms=2, and 7000 ticks carry into the next pass.
            long ms = carry / TimeSpan.TicksPerMillisecond;
            carry -= ms * TimeSpan.TicksPerMillisecond;
            if (ms > 0)
            {
                lock (ProfilersLock)
                {
                    // Walking backwards keeps RemoveAt from skipping the entry that follows a
                    // removed one.
                    for (int i = Profilers.Count - 1; i >= 0; i--)
                    {
                        if (!Profilers[i].TryGetTarget(out var profiler)
                            || Volatile.Read(ref profiler._stopping) != 0)
                            Profilers.RemoveAt(i);
                        else
                            profiler.Charge(ms);
                    }
                }
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Each whole millisecond goes to whatever state is visible at sample time, so short commands
    /// between samples get none.
    /// </summary>
    private void Charge(long ms)
    {
        int phase = Volatile.Read(ref _balancePhase);
        // Coefficient totals are only kept while phase 9 is active and a program name has been
        // published.
        string? coefficientProgram = phase == 9 ? Volatile.Read(ref _currentProgram) : null;
        if (coefficientProgram != null)
            _coefficientTotals.AddOrUpdate(coefficientProgram, ms,
                (_, ticks) => ticks + ms);
        var current = Volatile.Read(ref _current);
        if (current != null)
        {
            Interlocked.Add(ref current.ProfileTicks, ms);
            if (phase == 9)
            {
                Interlocked.Add(ref current.ProfileCoefficientTicks, ms);
                // Library time is counted both on the node and in the per-program library total.
                if (coefficientProgram != null && current.ProfileIsLibrary)
                    _coefficientLibraryTotals.AddOrUpdate(coefficientProgram, ms,
                        (_, ticks) => ticks + ms);
            }
        }
        if (Volatile.Read(ref _userAreaActive) != 0) Interlocked.Add(ref _userAreaTicks, ms);
        // Phase 0 charges no balance bucket.
        if (phase > 0) Interlocked.Add(ref BalanceTicks[phase], ms);
    }

    public void Dispose()
    {
        // The sampler drops this profiler on its next pass; clearing the node and phase first
        // limits what a sample already running can still charge.
        Volatile.Write(ref _stopping, 1);
        Volatile.Write(ref _current, null);
        SetBalancePhase(0);
    }
}

/// <summary>
/// Plain data carrier between Capture and Restore; the per-node arrays are keyed like the programs
/// dictionary and ordered by node index.
/// </summary>
public sealed class ServerProfilerSnapshot
{
    public long UserAreaTicks { get; init; }
    public long UserAreaBegin { get; init; }
    public long UserAreaEnd { get; init; }
    public long BalanceOperationCount { get; init; }
    public long[] CommandCounts { get; init; } = Array.Empty<long>();
    public long[] FunctionCounts { get; init; } = Array.Empty<long>();
    public long[] BalanceTicks { get; init; } = Array.Empty<long>();
    public Dictionary<string, long> ProgramRuns { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> CoefficientTotals { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> CoefficientLibraryTotals { get; init; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<(string Name, bool IsConstant), long[]> ProgramTicks { get; init; } = new();
    public Dictionary<(string Name, bool IsConstant), long[]> ProgramCoefficientTicks { get; init; } = new();
    public long[] LibraryCoefficientTicks { get; set; } = Array.Empty<long>();
}
