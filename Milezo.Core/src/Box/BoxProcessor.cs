/*
 * Works through a directory of request files. ProcessBox gets the file list from BoxScanner and
 * runs ProcessFile on each one. It reports the remaining count through PendingCountChanged once
 * after the scan and again after every success. Scan problems go through LogScanProblem, which
 * holds back repeats of the same text for ten minutes. The helpers write CP866 lines with CR LF
 * endings, move a request to a .BAD file and delete files, turning I/O and permission errors into
 * log messages or a false result.
 */
using System.Text;

namespace Milezo.Core.Box;

/// <summary>
/// Файловый транспорт: обработка запросов из каталога-ящика.
/// </summary>
public sealed partial class BoxProcessor
{
    private readonly RightsTable _rights;
    private readonly IDirectiveDispatcher _dispatcher;

    /// <summary>Журнал обработанных запросов.</summary>
    public Action<string, string, long, string, DateTime, string>? RequestLog { get; set; }
    /// <summary>Сообщения транспорта: ошибки разбора каталога и карантин запросов.</summary>
    public Action<string>? TransportLog { get; set; }
    /// <summary>Число необработанных запросов после очередного шага разбора.</summary>
    public Action<int>? PendingCountChanged { get; set; }

    /// <summary>
    /// Holds the UTC time each distinct message text was last actually logged; keys compare
    /// ordinally, so texts differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, DateTime> _scanProblemsLogged = new(StringComparer.Ordinal);
    private static readonly TimeSpan ScanProblemLogInterval = TimeSpan.FromMinutes(10);

    private void LogScanProblem(string message)
    {
        DateTime now = DateTime.UtcNow;
        // Suppressed calls do not refresh the stored time, so the window runs from the last real
        // log: logged at t, repeated at t+5 min it is dropped, and at t+10 min it is logged again
        // because the difference is no longer under ten minutes.
        if (_scanProblemsLogged.TryGetValue(message, out var last) && now - last < ScanProblemLogInterval)
            return;
        _scanProblemsLogged[message] = now;
        TransportLog?.Invoke(message);
    }

    public BoxProcessor(RightsTable rights, IDirectiveDispatcher dispatcher)
    {
        _rights = rights;
        _dispatcher = dispatcher;
    }

    public const string AccessDeniedLine = "E-03: доступ запpещен";
    public const string MonoChannelBusyLine = "E-93: доступ к сеpвеpу монополизиpован дpугим клиентом";
    public const string InternalErrorLine = "E-04: внутpенняя ошибка сеpвеpа";

    /// <summary>Обработать все запросы каталога; возвращает число обработанных.</summary>
    public int ProcessBox(string boxDir)
    {
        int n = 0;
        List<string> fileNames = BoxScanner.Scan(boxDir, LogScanProblem);
        // Files whose ProcessFile returns false are never subtracted. With three files where only
        // the second fails, the reports are 3, 2, 1 and the method returns 2.
        PendingCountChanged?.Invoke(fileNames.Count);
        int pending = fileNames.Count;
        foreach (string file in fileNames)
        {
            if (ProcessFile(file))
            {
                n++;
                PendingCountChanged?.Invoke(--pending);
            }
        }
        return n;
    }

    /// <summary>Первые 80 символов сообщения об ошибке.</summary>
    private static string? TrimError(string? error) => error is { Length: > 80 } ? error[..80] + "…" : error;

    private static void WriteLine(Stream stream, string line)
    {
        WriteTextTranslated(stream, MilezoEncoding.Cp866.GetBytes(line));
        stream.WriteByte(13);
        stream.WriteByte(10);
    }

    private static void WriteTextTranslated(Stream stream, byte[] bytes)
    {
        int start = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Each LF byte becomes CR LF. The bytes before it go out as one run, skipped when
            // empty, so consecutive LFs write only their line breaks.
            if (bytes[i] != 10) continue;
            if (i > start) stream.Write(bytes, start, i - start);
            stream.WriteByte(13);
            stream.WriteByte(10);
            start = i + 1;
        }
        if (start < bytes.Length) stream.Write(bytes, start, bytes.Length - start);
    }

    private void Quarantine(string inFilePath, string sd, string createError)
    {
        TransportLog?.Invoke($"Транспорт: не удалось создать {sd}.ANS: {createError} — запрос {inFilePath} уходит в карантин");
        try
        {
            File.Move(inFilePath, sd + ".BAD", overwrite: true);
            TransportLog?.Invoke($"Транспорт: запрос {inFilePath} перемещён в {sd}.BAD — разбор вручную");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TransportLog?.Invoke($"Транспорт: не удалось переместить {inFilePath} в карантин ({sd}.BAD): {ex.Message} — запрос останется и будет обработан повторно");
        }
    }

    private static bool TryDelete(string path, out string? error)
    {
        try
        {
            File.Delete(path);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
