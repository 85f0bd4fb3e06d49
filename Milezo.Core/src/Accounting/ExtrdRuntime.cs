namespace Milezo.Core.Accounting;

using System.Globalization;
using System.IO;
using Milezo.Core.CompUnit;
using Milezo.Core.Indexes;

/// <summary>
/// File-backed extra-values KV (<c>EXTRD.DAT</c>, 256-byte records; with <c>fastged</c> the ALL mode
/// of <c>$X</c>): a fixed on-disk record per write so each later write overwrites the same record.
/// The variable index is the in-memory <see cref="ExtrdIndex"/>, which can also be restored from
/// a saved image so a resumed run does not have to rescan the variable file.
/// </summary>
public sealed class ExtrdRuntime {
    public const int RecordSize = 256;

    private static readonly object LoadLock = new();
    private readonly string _path;
    private readonly bool _fastGed;
    private readonly ExtrdIndex _index = new();
    private long _fileSize;
    private FileStream? _stream;
    private long _overwriteRecord = -1;

    private ExtrdRuntime(string path, bool fastGed) => (_path, _fastGed) = (path, fastGed);

    public static ExtrdRuntime Load(string workDirName, bool refine = true) {
        lock (LoadLock) {
            // Fast mode is turned on by the mere presence of a file named fastged in the work
            // directory.
            var runtime = new ExtrdRuntime(Path.Combine(workDirName, "EXTRD.DAT"), File.Exists(Path.Combine(workDirName, "fastged")));
            if (refine) runtime.Rafine();
            runtime.BuildIndex();
            return runtime;
        }
    }

    internal long FileSize => _fileSize;

    internal IEnumerable<(string Ind, long Index, string? Data)> DumpIndex() => _index.DumpEntries();

    internal static ExtrdRuntime RestoreFromImage(string workDirName, long fileSize, IEnumerable<(string Ind, long Index, string? Data)> entries) {
        var runtime = new ExtrdRuntime(Path.Combine(workDirName, "EXTRD.DAT"), File.Exists(Path.Combine(workDirName, "fastged")));
        runtime._fileSize = fileSize;
        foreach (var (ind, index, data) in entries) runtime._index.Add(ind, index, data);
        return runtime;
    }

    internal void RafineNow() {
        lock (LoadLock) {
            _stream?.Dispose();
            _stream = null;
            Rafine();
            _index.Clear();
            BuildIndex();
        }
    }

    /// <summary>
    /// The KV-refine pass: drops every record whose number reads back as zero (the on-disk
    /// form of an <c>$X</c> cancellation), recreating the dense file through <c>extrd.rfn</c>.
    /// Runs at load time and from <see cref="RafineNow"/>.
    /// </summary>
    private void Rafine() {
        if (!File.Exists(_path)) return;
        var data = ReadAllShared(_path);
        // A trailing partial record is ignored.
        int total = data.Length / RecordSize;
        var kept = new List<byte[]>(total);
        bool any = false;
        for (int i = 0; i < total; i++) {
            var text = ReadString(data, i);
            int p = text.IndexOf(' ');
            if (p > 0 && text.AsSpan(p + 1).StartsWith("N=")) {
                double num = Computer.ValPas(text[(p + 3)..], out bool ok);
                // Only a parsed number near zero drops a record; S= records and unparsable numbers
                // are kept.
                if (ok && Math.Abs(num) < 1e-30) {
                    any = true;
                    continue;
                }
            }
            kept.Add(data.AsSpan(i * RecordSize, RecordSize).ToArray());
        }

        if (!any) return;

        var tmp = Path.Combine(Path.GetDirectoryName(_path)!, "extrd.rfn");
        try {
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
                foreach (var rec in kept) s.Write(rec);
            }
            // The move replaces EXTRD.DAT in one step; on failure the temporary file is removed and
            // the original stays as it was.
            File.Move(tmp, _path, true);
        } catch (IOException) { TryDeleteTmp(tmp); } catch (UnauthorizedAccessException) { TryDeleteTmp(tmp); }
    }

    private static void TryDeleteTmp(string tmp) {
        try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void BuildIndex() {
        if (!File.Exists(_path)) {
            // CreateNew keeps the Pascal exclusive try-create semantics: an existing KV is never touched.
            using (new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
        }
        var data = ReadAllShared(_path);
        // Counts whole records, not bytes.
        _fileSize = data.Length / RecordSize;
        for (int i = 0; i < _fileSize; i++) {
            var text = ReadString(data, i);
            int p = text.IndexOf(' ');
            // Index entries are one-based, so zero can stay free as a sentinel; a later duplicate
            // key is added after the earlier one.
            if (p > 0) _index.Add(text[..p], i + 1, _fastGed ? text[(p + 1)..] : null);
        }
    }

    private FileStream Stream => _stream ??= new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>
    /// Reads a whole file through a sharing read — <c>File.ReadAllBytes</c> shares for reading
    /// only, so re-reading the variable file would throw once a writer holds it open.
    /// </summary>
    private static byte[] ReadAllShared(string path) {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var data = new byte[input.Length];
        input.ReadExactly(data);
        return data;
    }

    private static string NormInd(string s) => s.Replace(' ', '_');

    /// <summary>
    /// Returns the stored signature/number for <paramref name="ind"/>, like the Pascal <c>ReadMy</c>:
    /// in fast mode the latest value per variable is cached in the index, so a lookup is a pure hash probe
    /// with no disk I/O.
    /// </summary>
    public (string S, double N) Get(string ind) {
        ind = NormInd(ind);
        if (!_index.TryFind(ind, out var index, out var cached)) {
            _overwriteRecord = -1;
            return ("", 0);
        }
        if (_fastGed) {
            if (cached is null) {
                _overwriteRecord = -1;
                return ("", 0);
            }
            // _overwriteRecord is the zero-based record number that the next Set overwrites; -1
            // means append.
            _overwriteRecord = index - 1;
            if (cached.StartsWith("N=")) return ("", Computer.ValPas(cached[2..], out _));
            return (cached.Length > 2 ? cached[2..] : "", SuperValue.V);
        }
        _overwriteRecord = index - 1;
        // Make sure the cached index points at the requested value (another process may have moved it).
        var rec = ReadRecord(_overwriteRecord);
        int p = rec.IndexOf(' ');
        if (p > 0 && rec[..p] == ind) {
            // The length guard keeps Substring in range when the record ends right after the
            // space.
            if (rec.Substring(p + 1, Math.Min(2, rec.Length - p - 1)) == "N=")
                return ("", Computer.ValPas(rec[(p + 3)..], out _));
            return (rec.Length > p + 3 ? rec[(p + 3)..] : "", SuperValue.V);
        }
        // The record now belongs to another variable, so the next Set appends instead.
        _overwriteRecord = -1;
        return ("", 0);
    }

    /// <summary>Stores a value: a super value writes the text with the <c>S=</c> prefix, any other number uses <c>N=</c>.</summary>
    public void Set(string ind, string s, double n) {
        // The preceding lookup sets _overwriteRecord, which decides between overwriting a record
        // and appending one.
        Get(ind); // refresh the index
        ind = NormInd(ind);
        string line;
        if (SuperValue.Is(n)) line = ind + " S=" + s;
        else line = ind + " N=" + StrFloat(n);

        var rec = new byte[RecordSize];
        var data = MilezoEncoding.Cp866.GetBytes(line);
        // The length byte limits text to 255 bytes; longer lines are cut off silently.
        int len = Math.Min(data.Length, RecordSize - 1);
        rec[0] = (byte)len;
        Array.Copy(data, 0, rec, 1, len);

        string? dataPart = _fastGed ? line[(ind.Length + 1)..] : null;
        if (_overwriteRecord >= 0) {
            Stream.Position = _overwriteRecord * RecordSize;
            Stream.Write(rec);
            Stream.Flush();
            // Outside fast mode an overwrite keeps the same index entry, so nothing needs
            // updating.
            if (_fastGed) _index.Add(ind, _overwriteRecord + 1, dataPart);
        } else {
            Stream.Position = _fileSize * RecordSize;
            Stream.Write(rec);
            Stream.Flush();
            _index.Add(ind, _fileSize + 1, dataPart);
            _fileSize++;
        }
    }

    private string ReadRecord(long index) {
        Stream.Position = index * RecordSize;
        var data = new byte[RecordSize];
        Stream.ReadExactly(data);
        return ReadString(data, 0);
    }

    private static string ReadString(byte[] data, int index) {
        int start = index * RecordSize;
        int len = data[start];
        return MilezoEncoding.Cp866.GetString(data, start + 1, len);
    }

    /// <summary>Scientific text with a sign column, a 14-digit mantissa and a three-digit exponent.</summary>
    internal static string StrFloat(double d) {
        if (d == 0) return " 0.00000000000000e+000";
        string sign = d < 0 ? "-" : " ";
        double a = Math.Abs(d);
        // The F14 rounding can reach 10, for example 9.999999999999999 becomes 10.00000000000000,
        // so the exponent is raised and the mantissa reset.
        int e = (int)Math.Floor(Math.Log10(a));
        double m = a / Math.Pow(10, e);
        string ms = m.ToString("F14", CultureInfo.InvariantCulture);
        if (ms.StartsWith("10.", StringComparison.Ordinal)) {
            e++;
            ms = "1.00000000000000";
        }
        return sign + ms + "e" + (e < 0 ? "-" : "+") + Math.Abs(e).ToString("000");
    }
}
