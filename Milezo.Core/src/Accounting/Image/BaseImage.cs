namespace Milezo.Core.Accounting.Image;

using Milezo.Core.CompUnit;
using Milezo.Core.Forms;
using Milezo.Core.Trees;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// MILEZO base image - a binary snapshot of the whole server database set stored in
/// *_BASEIMG_.MILEZO*, so the server skips reading and parsing every base file when the
/// base has not changed since the last run.
///
/// *Load* returns null when no usable image exists - no image file, image written with
/// another format or by another MILEZO version, another working year or day, or a changed
/// base file. The caller rebuilds from the base files then; the image is never the only
/// copy of the data.
/// 
/// *Discard* - called when the base changed since the last save - removes the file, so
/// an image that no longer matches the base is not left behind (the fingerprint check
/// also catches it).
/// 
/// The image covers the account records, the fact cache, the extra store, the cross
/// matrix, the compiled CAS tree with its group records and own programs, the compiled
/// EXTRD formulas, the held form bodies and the current month.
/// 
/// Invalidation: the file name list, size and last-write time of every data file is
/// stored and re-checked on load, plus the recorded milezo version, year and the day-start
/// date (true month, day).
/// </summary>
internal static class BaseImage
{
    public const string FileName = "_BASEIMG_.MILEZO";
    static readonly byte[] Magic = "FBI1"u8.ToArray();
    const int FormatVersion      = 3;
    const string TmpFileName     = "_BASEIMG_.TMP";
    const int BufferSize         = 1 << 20;

    // Base files that are always stamped, present or not.
    static readonly string[] FixedNames = ["ACNT.A3P", "CAS.RUL", "FACTS.B", "EXTRA.B", "EXTRD.DAT", "PROTO.RPT", "FIRST.RPT", "LIBRARY.RPT", "M_PLUS", "fastged", "free-at"];

    // The monthly journal files (*.F3P), the forms (*.RPT) and the form libraries (*.lib);
    // every file matching these patterns is stamped as well.
    static readonly string[] GlobPatterns = ["*.F3P", "*.RPT", "*.lib"];

    /// <summary>
    /// Removes the saved file, after a detected data change. Returns a message suffix
    /// for the "reading databases" report.
    /// </summary>
    public static string Discard(string workDirName)
    {
        try
        {
            // File.Delete does not throw when the file does not exist, so a missing image is still
            // reported as removed.
            File.Delete(Path.Combine(workDirName, FileName));
            return "; файл образа удалён";
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return "; удалить файл образа не удалось: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes the image to a temporary file and replaces the real one only after a
    /// complete write.
    /// </summary>
    public static void Save(string workDirName, string milezoVersion, int year, int trueMonth, int trueDay, CasTree casTree, Data data, Action<string> trace = null)
    {
        // The file fingerprint is read before writing, so a stale image fails
        // its check if a base file changes while the image is written.
        var stamps = CollectStamps(workDirName);

        // Cross entries are stored by their position in the chain.
        var crossPositions = new Dictionary<CrossEntry, int>(data.Cross.Chain.Count, ReferenceEqualityComparer.Instance);
        for (var i = 0; i < data.Cross.Chain.Count; i++)
        {
            // Keyed by reference identity, so two equal-looking entries still get their own chain
            // positions; Add throws if the same entry object appears twice in the chain.
            crossPositions.Add(data.Cross.Chain[i], i);
        }

        // The image is written under a temporary name first; a crash or exception mid-write leaves
        // the previous image in place, and the partial temp file is overwritten by the next save.
        var tmpPath = Path.Combine(workDirName, TmpFileName);
        using (var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
        using (var writer = new BinaryWriter(fileStream, Encoding.Unicode))
        {
            var watch = Stopwatch.StartNew();

            // Per-section size (bytes) and time (ms) breakdown - visible in the trace
            void Section(string name, Action<BinaryWriter> write)
            {
                var before = fileStream.Position;
                var started = watch.ElapsedMilliseconds;
                write(writer);
                // Flushing before reading Position makes the reported byte count include what the
                // writer still buffered.
                writer.Flush();
                trace?.Invoke($"{name}: {fileStream.Position - before} байт, {watch.ElapsedMilliseconds - started} мс");
            }

            writer.Write(Magic);
            writer.Write(FormatVersion);
            ImageIo.WriteString(writer, milezoVersion);
            writer.Write(year);
            writer.Write(trueMonth);
            writer.Write(trueDay);
            WriteStamps(writer, stamps);

            // The section order here is the file layout; Load reads the sections back in exactly
            // this order, so adding or reordering a section needs the same change in Load and a
            // new FormatVersion.
            Section("accounts", w => AccountsImage.Write(w, data.AccountRecords));
            Section("facts", w => FactsImage.WriteTo(w, data.Facts));
            Section("extra", w => ExtraImage.Write(w, data.Extra));
            Section("cross", w => CrossImage.Write(w, data.Cross));
            Section("compiled-tree", w => CompiledTreeImage.Write(w, casTree, data.CompiledTree, crossPositions, data.ProgOwnPrograms));
            Section("extrd", w => ExtrdImage.Write(w, data.Extrd));
            Section("formbody", w => FormBodyImage.Write(w, data.FormBody));

            writer.Write(data.CurrentMonth);
            writer.Flush();
        }

        // The replace happens only after the using block has flushed and closed the temp file, so
        // the real name only ever holds a completely written image.
        File.Move(tmpPath, Path.Combine(workDirName, FileName), overwrite: true);
    }

    /// <summary>
    /// Loads and validates the image. Returns null when there is no usable image - for any
    /// reason - and the caller rebuilds from the base files. A non-null return value has
    /// passed the full date/mtime/size fingerprint check: source and image agree.
    /// </summary>
    public static Data Load(string workDirName, string milezoVersion, int year, int trueMonth, int trueDay, AccountTree accounts, CasTree casTree, out string reason, Action<string> trace = null)
    {
        var path = Path.Combine(workDirName, FileName);
        if (!File.Exists(path))
        {
            // No file gives an empty reason, which tells the caller there was no image rather than
            // a rejected one.
            reason = "";
            return null;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        using var reader = new BinaryReader(stream, Encoding.Unicode);

        // Magic is checked before everything else: a wrong magic throws rather than returning
        // null, while every later mismatch returns null with a reason.
        var magic = reader.ReadBytes(Magic.Length);
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException($"Файл {FileName} не является образом базы (FBI1).");

        if (reader.ReadInt32() != FormatVersion)
        {
            reason = "другая версия формата образа";
            return null;
        }

        if (ImageIo.ReadString(reader) != milezoVersion)
        {
            reason = "образ записан другой версией сервера";
            return null;
        }

        // Short-circuit evaluation stops reading at the first mismatch; that is harmless because
        // the image is abandoned on any mismatch.
        if (reader.ReadInt32() != year || reader.ReadInt32() != trueMonth || reader.ReadInt32() != trueDay)
        {
            reason = "сменился рабочий год, текущий месяц или день";
            return null;
        }

        // Stamps are compared before any section is read, so a changed base file never costs a
        // full deserialisation.
        if (!ValidateStamps(reader, workDirName, out reason))
            return null;

        var watch = Stopwatch.StartNew();
        T Section<T>(string name, Func<T> read)
        {
            var started = watch.ElapsedMilliseconds;
            var result = read();
            trace?.Invoke($"{name}: {watch.ElapsedMilliseconds - started} мс");
            return result;
        }

        var accountRecords = Section("accounts", () => AccountsImage.Read(reader));
        var facts = Section("facts", () => FactsImage.ReadFrom(reader));
        var extra = Section("extra", () => ExtraImage.Read(reader));
        // Group records are collected by the compiled CAS tree restore
        var groupInfos = new List<(int PreorderIndex, CasGroupInfo Info)>();
        var ownPrograms = new Dictionary<(string Name, bool Document), IReadOnlyList<CmdNode>>();
        // Cross must be restored before the compiled tree, which takes the restored matrix and
        // resolves the saved chain positions against it.
        var cross = Section("cross", () => CrossImage.Read(reader, accounts));
        // The compiled tree restore fills groupInfos and ownPrograms as side effects; they are
        // only attached to the CAS tree later by ApplyToTrees.
        var compiledTree = Section("compiled-tree", () => CompiledTreeImage.Read(reader, workDirName, accounts, facts, cross, groupInfos, ownPrograms));
        var extrd = Section("extrd", () => ExtrdImage.Read(reader, workDirName));
        var formBody = Section("formbody", () => FormBodyImage.Read(reader));

        // The current month is the last value in the file, after every section.
        var currentMonth = reader.ReadInt32();

        return new Data
        {
            AccountRecords = accountRecords,
            Facts = facts,
            Extra = extra,
            Cross = cross,
            CompiledTree = compiledTree,
            Extrd = extrd,
            FormBody = formBody,
            CurrentMonth = currentMonth,
            GroupInfos = groupInfos,
            ProgOwnPrograms = ownPrograms
        };
    }

    /// <summary>
    /// From the loaded image: installs the account records into the account tree nodes
    /// and attaches the group records to the CAS tree.
    /// </summary>
    public static void ApplyToTrees(Data data, AccountTree accounts, CasTree casTree)
    {
        AccountsImage.Overlay(data.AccountRecords, accounts);
        CompiledTreeImage.Attach(casTree, data.GroupInfos);
    }

    static List<FileStamp> CollectStamps(string workDirName)
    {
        // A missing fixed file is stamped with size -1 and mtime 0.
        var stamps = new List<FileStamp>();
        foreach (var name in FixedNames)
        {
            var path = Path.Combine(workDirName, name);
            // The -1 size lets a fixed file that later appears, or one that disappears, change the
            // fingerprint even when no other file changed.
            stamps.Add(File.Exists(path) ? new FileStamp(name, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path).Ticks) : new FileStamp(name, -1, 0));
        }

        // Directory.EnumerateFiles yields per-call (OS) order; sorted for stability
        foreach (var pattern in GlobPatterns)
        {
            var names = new List<string>();
            try
            {
                // Only file names are kept here; size and time are read later, after sorting.
                foreach (var path in Directory.EnumerateFiles(workDirName, pattern, FileMasks.AnyCase))
                {
                    names.Add(Path.GetFileName(path));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Ordinal sort makes the list order the same on save and on load, which ValidateStamps
            // relies on because it compares stamps position by position.
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
            {
                var path = Path.Combine(workDirName, name);
                // A file removed between enumeration and this line makes FileInfo.Length throw,
                // and that exception is not caught here.
                stamps.Add(new FileStamp(name, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path).Ticks));
            }
        }

        return stamps;
    }

    static void WriteStamps(BinaryWriter writer, List<FileStamp> stamps)
    {
        writer.Write(stamps.Count);
        foreach (var stamp in stamps)
        {
            ImageIo.WriteString(writer, stamp.Name);
            writer.Write(stamp.Size);
            writer.Write(stamp.MtimeUtcTicks);
        }
    }

    static bool ValidateStamps(BinaryReader reader, string workDirName, out string reason)
    {
        var savedCount = reader.ReadInt32();
        var saved = new List<FileStamp>(savedCount);
        for (var i = 0; i < savedCount; i++)
        {
            saved.Add(new FileStamp(ImageIo.ReadString(reader), reader.ReadInt64(), reader.ReadInt64()));
        }

        // Current stamps are collected with the same routine Save uses, so both lists come out in
        // the same order with the same fixed names first.
        var current = CollectStamps(workDirName);
        // A count difference means a glob-matched file was added or removed; per-position
        // comparison would otherwise report the wrong file.
        if (saved.Count != current.Count)
        {
            reason = "изменился набор файлов базы";
            return false;
        }

        for (var i = 0; i < saved.Count; i++)
        {
            var s = saved[i];
            var c = current[i];
            // Any difference in name, size or write ticks rejects the image; for example, a file
            // rewritten with the same size but a newer time still fails.
            if (s.Name != c.Name || s.Size != c.Size || s.MtimeUtcTicks != c.MtimeUtcTicks)
            {
                reason = "изменился файл " + c.Name;
                return false;
            }
        }

        reason = "";
        return true;
    }

    internal sealed class Data
    {
        public required List<byte[]> AccountRecords { get; init; }
        public required FactsStore Facts { get; init; }
        public required ExtraStore Extra { get; init; }
        public required CrossMatrix Cross { get; init; }
        public required CasTreeCompiler CompiledTree { get; init; }
        public required ExtrdRuntime Extrd { get; init; }
        public required List<FormBodyEntry> FormBody { get; init; }
        /// <summary>
        /// Defaults to an empty dictionary, so a Data built without own programs can still be
        /// written by Save.
        /// </summary>
        public IReadOnlyDictionary<(string Name, bool Document), IReadOnlyList<CmdNode>> ProgOwnPrograms { get; init; } = new Dictionary<(string Name, bool Document), IReadOnlyList<CmdNode>>();
        public int CurrentMonth { get; init; }
        /// <summary>
        /// Set only by Load; ApplyToTrees needs a loaded Data, since GroupInfos stays null
        /// otherwise.
        /// </summary>
        public List<(int PreorderIndex, CasGroupInfo Info)> GroupInfos { get; init; }
    }

    readonly struct FileStamp(string name, long size, long mtimeUtcTicks)
    {
        public readonly string Name = name;
        public readonly long Size = size;
        public readonly long MtimeUtcTicks = mtimeUtcTicks;
    }
}
