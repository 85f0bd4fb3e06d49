/*
 * Reads a server's status file and its daily log for display. Read opens _STATUS_.MILEZO with
 * shared read/write access and parses its key=value lines into this object's properties. It sends
 * uc<n> and la<pos>.<op> keys into the two lists and every other key through a switch. Unknown
 * keys, unparsable values and I/O failures are skipped, so the matching properties keep their
 * defaults. IsFresh judges staleness from server_time. ReadLogTail separately returns the last
 * lines of a log file as text.
 */
using System.Linq;
using System.Text;
using Milezo.Core;

namespace Milezo.Server.Manager;

/// <summary>
/// BaseStatus — состояние базы, прочитанное из файла _STATUS_.MILEZO её сервера.
/// Менеджер только читает этот файл.
/// </summary>
internal sealed class BaseStatus
{
    /// <summary>
    /// ReadTime is set by its initializer when an instance is created, so for Read it is the moment
    /// just before the file is opened.
    /// </summary>
    public BaseStatus() { }

    /// <summary>Счётчики пользователей (ключи uc&lt;n&gt;): индекс = n, значение — числа через запятую.</summary>
    public List<long[]> UserCounts { get; } = [];

    /// <summary>Последние операции (ключи la&lt;usrPos&gt;.&lt;op&gt;): позиция пользователя, код операции, давность в мс, описание.</summary>
    public List<(int UsrPos, int Op, long AgeMs, string Activity)> LastActivities { get; } = [];

    /// <summary>Момент чтения файла.</summary>
    public DateTime ReadTime { get; private set; } = DateTime.Now;

    /// <summary>
    /// Read alone fills these from keys of the same meaning; a missing key or an unparsable value
    /// leaves null (false for the flags), so a null means unknown, not zero.
    /// </summary>
    public string? State { get; private set; }
    public DateTime? ServerTime { get; private set; }
    public DateTime? StartTime { get; private set; }
    public long? UptimeSec { get; private set; }
    public long? RequestsTotal { get; private set; }
    public long? MemoryMb { get; private set; }
    public bool Rebuilding { get; private set; }
    public int? RebuildMonth { get; private set; }
    public int? RebuildPct { get; private set; }
    public string? RebuildPhase { get; private set; }
    public bool BalanceDirty { get; private set; }
    public DateTime? LastRebuildTime { get; private set; }
    public int? LastRebuildStartMonth { get; private set; }
    public long? LastRebuildMs { get; private set; }
    public long? LoopTick { get; private set; }
    public long? PendingRequests { get; private set; }
    public string? Label { get; private set; }
    /// <summary>Счётчики операций сервера (ключ ops, числа через запятую).</summary>
    public long[]? OpsCounts { get; private set; }
    /// <summary>
    /// One flag per character of facts_flags, true only for '1': "101" gives [true, false, true].
    /// </summary>
    public bool[]? FactsFlags { get; private set; }
    public bool Saving { get; private set; }
    public bool AcntDirty { get; private set; }
    public string? License { get; private set; }
    public string? Version { get; private set; }
    public long? DemoLeftSec { get; private set; }

    /// <summary>
    /// Свежесть определяется по содержимому — ключу server_time (момент записи), а не
    /// по времени изменения файла; 30 сек — запас на нагрузку.
    /// </summary>
    public bool IsFresh => ServerTime is not null && DateTime.Now - ServerTime.Value < TimeSpan.FromSeconds(30);

    /// <summary>Сегодняшний суточный журнал сервера (локальная дата).</summary>
    public static string LogPathForToday(string dataDir) => Path.Combine(dataDir, $"MilezoServer-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Хвост журнала: последние до 64 КБ файла (FileShare.ReadWrite: сервер может дописывать), последние maxLines строк.</summary>
    public static string ReadLogTail(string path, int maxLines = 300)
    {
        // A missing file raises FileNotFoundException, an IOException, so it also ends in the
        // message string instead of an exception.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For a 100 000-byte file reading starts at offset 34 464, so the first line kept is
            // usually cut mid-line.
            if (fs.Length > 65536L) fs.Seek(-65536L, SeekOrigin.End);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            byte[] raw = ms.ToArray();
            string text;
            // The second argument makes invalid bytes throw instead of being replaced, which is
            // what triggers the fallback; a tail cut inside a multi-byte UTF-8 sequence also
            // throws and is decoded as code page 866.
            try { text = new UTF8Encoding(false, true).GetString(raw); } // только строгий UTF-8; иначе OEM 866
            catch (DecoderFallbackException) { text = MilezoEncoding.Cp866.GetString(raw); }

            // CR убираем
            string[] lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            // With 350 lines and maxLines 300 this keeps indices 50 to 349; a trailing newline
            // leaves an empty last element that counts as a line.
            if (lines.Length > maxLines) lines = lines[^maxLines..];
            // Lines are always rejoined with CRLF, whatever endings the file used.
            return string.Join("\r\n", lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The message is returned in place of the log text, so the caller can show it without
            // special handling.
            return $"(журнал недоступен: {ex.Message})";
        }
    }

    /// <summary>Пробует прочитать файл статуса. Ошибка чтения / отсутствие файла — не исключение: сервер просто работает без файла или пишет в этот момент.</summary>
    public static BaseStatus Read(string dataDir)
    {
        // Created before the file is opened, so a failed open still returns a snapshot with all
        // values at their defaults.
        BaseStatus st = new();
        string path = Path.Combine(dataDir, "_STATUS_.MILEZO");
        try
        {
            // FileShare.ReadWrite lets the open succeed while the server holds the file for
            // writing; a half-written file yields only the lines already present.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = sr.ReadLine()) is not null)
            {
                int sep = line.IndexOf('=');
                // Skips lines with no '=' or with an empty key; only the first '=' splits, so a
                // value may contain more.
                if (sep <= 0) continue;
                string key = line[..sep];
                string val = line[(sep + 1)..];

                // "uc3=5,x,7" gives n = 3 and [5, 0, 7]; the list is padded with empty arrays up
                // to index 3, and a repeated key overwrites the earlier array.
                if (key.Length > 2 && key[0] == 'u' && key[1] == 'c' && int.TryParse(key[2..], out int n))
                {
                    // Unparsable items become 0 instead of being dropped, so each position keeps
                    // its meaning.
                    long[] counts = val.Split(',').Select(s => long.TryParse(s, out long v) ? v : 0L).ToArray();
                    while (st.UserCounts.Count <= n) st.UserCounts.Add([]);
                    st.UserCounts[n] = counts;
                    continue;
                }
                // The digit test keeps last_rebuild_* keys, which also start with "la", out of
                // this branch and lets them reach the switch.
                if (key.Length > 2 && key[0] == 'l' && key[1] == 'a' && char.IsDigit(key[2]))
                {
                    // la<usrPos>.<op>=<ageMs>|<activity>
                    int dot = key.IndexOf('.', 2);
                    // dot > 2 requires at least one character before the dot: "la4.17=1500|open"
                    // gives usrPos 4, op 17, ageMs 1500, activity "open"; a failed parse drops the
                    // line.
                    if (dot > 2 && int.TryParse(key[2..dot], out int usrPos) && int.TryParse(key[(dot + 1)..], out int op))
                    {
                        int bar = val.IndexOf('|');
                        // Only the first '|' splits, so the activity text may itself contain '|';
                        // bar > 0 rejects an empty age.
                        if (bar > 0 && long.TryParse(val[..bar], out long ageMs))
                            st.LastActivities.Add((usrPos, op, ageMs, val[(bar + 1)..]));
                    }
                    // A malformed la-digit line still skips the switch.
                    continue;
                }

                // Unknown keys have no effect; for a repeated key the last parsable value wins,
                // and date keys are parsed with the current culture.
                switch (key)
                {
                    case "state": st.State = val; break;
                    case "server_time": if (DateTime.TryParse(val, out var serverTime)) st.ServerTime = serverTime; break;
                    case "start_time": if (DateTime.TryParse(val, out var startTime)) st.StartTime = startTime; break;
                    case "uptime_sec": if (long.TryParse(val, out var uptimeSec)) st.UptimeSec = uptimeSec; break;
                    case "requests_total": if (long.TryParse(val, out var requestsTotal)) st.RequestsTotal = requestsTotal; break;
                    case "memory_mb": if (long.TryParse(val, out var memoryMb)) st.MemoryMb = memoryMb; break;
                    // The boolean keys are true only for exactly "1".
                    case "rebuilding": st.Rebuilding = val == "1"; break;
                    case "rebuild_month": if (int.TryParse(val, out var rebuildMonth)) st.RebuildMonth = rebuildMonth; break;
                    case "rebuild_pct": if (int.TryParse(val, out var rebuildPct)) st.RebuildPct = rebuildPct; break;
                    case "rebuild_phase": st.RebuildPhase = val; break;
                    case "balance_dirty": st.BalanceDirty = val == "1"; break;
                    case "last_rebuild_time": if (DateTime.TryParse(val, out var lastRebuildTime)) st.LastRebuildTime = lastRebuildTime; break;
                    case "last_rebuild_start_month": if (int.TryParse(val, out var lastRebuildStartMonth)) st.LastRebuildStartMonth = lastRebuildStartMonth; break;
                    case "last_rebuild_ms": if (long.TryParse(val, out var lastRebuildMs)) st.LastRebuildMs = lastRebuildMs; break;
                    case "label": st.Label = val; break;
                    case "ops":
                        st.OpsCounts = val.Split(',').Select(s => long.TryParse(s, out long v) ? v : 0L).ToArray();
                        break;
                    case "facts_flags":
                        st.FactsFlags = val.Select(ch => ch == '1').ToArray();
                        break;
                    case "saving": st.Saving = val == "1"; break;
                    case "acnt_dirty": st.AcntDirty = val == "1"; break;
                    case "license": st.License = val; break;
                    case "version": st.Version = val; break;
                    case "demo_left_sec": if (long.TryParse(val, out var v11)) st.DemoLeftSec = v11; break;
                    case "loop_tick": if (long.TryParse(val, out var loopTick)) st.LoopTick = loopTick; break;
                    case "pending_requests": if (long.TryParse(val, out var pendingRequests)) st.PendingRequests = pendingRequests; break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // If reading fails partway, values already parsed are kept in the returned snapshot.
        return st;
    }
}
