/*
 * Caches form responses as files in the work directory's CACHE folder, keyed by the exact raw
 * request line. The constructor takes the first word of each CACHE/CONFIG.TXT line: the first word
 * picks a mode and the rest name forms, which Allowed uses to decide what Store may save. Store
 * writes the answer as CP866 lines ending in CRLF to a numbered file and keeps an in-memory entry
 * for it. TryCopy replays that file only while its entry is marked current. InvalidateAll marks
 * entries stale but leaves the files in place.
 */
using System.Globalization;
using Milezo.Core;

namespace Milezo.Core.Box
{
internal enum FormCacheMode
{
    No,
    All,
    These,
    Except
}

internal sealed class FormResponseCache
{
    private readonly string _workDirName;
    private readonly FormCacheMode _mode;
    /// <summary>
    /// Index 0 holds the mode keyword and later items are form names. The list is empty when the
    /// config is missing or blank.
    /// </summary>
    private readonly List<string> _configWords;
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// The counter is pre-incremented, so the first file is named 10000001. Clear does not reset
    /// it, so entries created after Clear still get new names.
    /// </summary>
    private int _fileCounter = 10_000_000;

    public FormResponseCache(string workDirName)
    {
        _workDirName = workDirName;
        _mode = CreateMode(Path.Combine(workDirName, "CACHE", "CONFIG.TXT"), out _configWords);
    }

    /// <summary>
    /// For These and Except, the form name is matched against every word after the keyword. The
    /// match result is then compared with "mode is These": These allows only listed forms, and
    /// Except allows only unlisted ones. For example, with EXCEPT+ followed by REPORT, REPORT is
    /// refused and every other form is allowed.
    /// </summary>
    public bool Allowed(string formName) => _mode switch
    {
        FormCacheMode.No => false,
        FormCacheMode.All => true,
        _ =>
            _configWords.Skip(1).Any(word => MilezoAscii.EqStrLat(formName, word)) ==
            (_mode == FormCacheMode.These)
    };

    /// <summary>
    /// Only an entry with Actual 1 is served. A missing or stale entry, or an unreadable file,
    /// returns false before target is touched. On success, lines are appended to whatever target
    /// already holds.
    /// </summary>
    public bool TryCopy(RequestHeader header, DispatchResult target)
    {
        var entry = Find(header.RawLine);
        if (entry is not {Actual: 1})
            return false;

        var path = Path.Combine(_workDirName, "CACHE", entry.FileName);
        byte[] text;
        try
        {
            text = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // Splits on LF and drops a CR just before it, which reverses WriteLine. For example, the
        // bytes "AB\r\nC" give the line "AB" and the trailing fragment "C".
        int start = 0;
        for (int i = 0; i < text.Length; ++i)
        {
            if (text[i] != 0x0A)
                continue;

            int end = i > start && text[i - 1] == 0x0D ? i - 1 : i;
            target.Lines.Add(MilezoEncoding.Cp866.GetString(text, start, end - start));
            start = i + 1;
        }
        // Bytes after the last LF become the trailing fragment, matching Store, which writes the
        // fragment without a line ending.
        if (start < text.Length)
            target.TrailingFragment = MilezoEncoding.Cp866.GetString(text, start, text.Length - start);
        return true;
    }

    public void Store(RequestHeader header, string formName, DispatchResult answer, long ticks)
    {
        if (!Allowed(formName))
            return;

        // A request that is already cached reuses its entry and file name. The file is overwritten
        // and the entry becomes current again.
        var entry = Find(header.RawLine);
        if (entry is null)
        {
            entry = new Entry
            {
                FileName = (++_fileCounter).ToString(CultureInfo.InvariantCulture),
                Request = header.RawLine,
                DirectiveOffset = header.ReqAreaI
            };
            _entries.Add(entry);
        }

        entry.Ticks = ticks;
        // A trailing fragment counts as one more line.
        entry.Lines = answer.Lines.Count + (answer.TrailingFragment is null ? 0 : 1);
        entry.Actual = 1;

        var path = Path.Combine(_workDirName, "CACHE", entry.FileName);
        try
        {
            using FileStream stream = File.Create(path);
            foreach (var line in answer.Lines)
                WriteLine(stream, line);
            if (answer.TrailingFragment is not null)
                stream.Write(MilezoEncoding.Cp866.GetBytes(answer.TrailingFragment));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a write failure the entry leaves the list entirely, even if it existed before
            // this call, so later TryCopy calls miss it.
            _entries.Remove(entry);
        }
    }

    public void InvalidateAll()
    {
        // Entries are kept and only marked stale. A later Store for the same request reuses the
        // entry and its file name.
        foreach (var entry in _entries.Where(entry => entry.Actual == 1))
            entry.Actual = 0;
    }

    /// <summary>
    /// Forgets all entries but deletes no files and keeps the file counter.
    /// </summary>
    public void Clear() => _entries.Clear();

    public void WriteStatus(DispatchResult result)
    {
        result.Lines.Add("Кэшиpованные вызовы");
        long memory = 0;
        long ticks = 0;
        foreach (var entry in _entries)
        {
            // The procedure text starts one character before DirectiveOffset. The start is clamped
            // to the request length, so a short request shows an empty string.
            string procedure = entry.Request[Math.Min(entry.DirectiveOffset - 1, entry.Request.Length)..];
            // The file name is padded or cut to 10 characters, and the ticks are left-padded to
            // width 4. For example, file 10000001 with Actual 1 and Ticks 7 gives "10000001   (1)
            // (   7) " followed by the procedure.
            result.Lines.Add(
                (entry.FileName + "          ")[..10] +
                " (" + entry.Actual + ")  (" +
                entry.Ticks.ToString(CultureInfo.InvariantCulture).PadLeft(4) + ") " + procedure);
            // MemorySize is an estimate: 29 plus the request length.
            memory += entry.MemorySize;
            ticks += entry.Ticks;
        }
        result.Lines.Add("");
        result.Lines.Add(
            "■" + _entries.Count + " (вызовы) " + memory + " (байты)" + ticks + " (тики)");
    }

    private Entry? Find(string request) =>
        _entries.FirstOrDefault(entry => string.Equals(entry.Request, request, StringComparison.Ordinal));

    /// <summary>
    /// A missing file or one with no non-blank lines gives No. Each keyword is accepted with a
    /// trailing - or +, and both spellings give the same mode. Any other first word also gives No.
    /// </summary>
    private static FormCacheMode CreateMode(string path, out List<string> words)
    {
        words = File.Exists(path)
            ? File.ReadAllLines(path, MilezoEncoding.Cp866).Select(FirstWord).Where(w => w.Length > 0).ToList()
            : [];
        if (words.Count == 0)
            return FormCacheMode.No;
        string first = words[0];
        return MilezoAscii.EqStrLat(first, "ALL-") || MilezoAscii.EqStrLat(first, "ALL+")
            ? FormCacheMode.All
            : MilezoAscii.EqStrLat(first, "THESE-") || MilezoAscii.EqStrLat(first, "THESE+")
                ? FormCacheMode.These
                : MilezoAscii.EqStrLat(first, "EXCEPT-") || MilezoAscii.EqStrLat(first, "EXCEPT+")
                    ? FormCacheMode.Except
                    : FormCacheMode.No;
    }

    /// <summary>
    /// Returns the first whitespace-delimited token, or an empty string for a blank line, which
    /// CreateMode then filters out.
    /// </summary>
    private static string FirstWord(string line)
    {
        int start = 0;
        while (start < line.Length && char.IsWhiteSpace(line[start]))
            start++;
        int end = start;
        while (end < line.Length && !char.IsWhiteSpace(line[end]))
            end++;
        return line[start..end];
    }

    private static void WriteLine(Stream stream, string line)
    {
        var bytes = MilezoEncoding.Cp866.GetBytes(line);
        stream.Write(bytes);
        stream.WriteByte(0x0D);
        stream.WriteByte(0x0A);
    }

    private sealed class Entry
    {
        public required string FileName {get; init;}
        public required string Request {get; init;}
        public required int DirectiveOffset {get; init;}
        /// <summary>
        /// 1 marks the entry current and servable by TryCopy; InvalidateAll sets it to 0.
        /// </summary>
        public int Actual {get; set;} = 1;
        public long Ticks {get; set;}
        public int Lines {get; set;}

        public long MemorySize => 29 + Request.Length;
    }
}
}
