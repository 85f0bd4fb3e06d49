using System.Globalization;

namespace Milezo.Core.Diag;

/// <summary>
/// Стоп-флаг архивации (точный эквивалент FIBER20 `_ARCPAUSE_.MILEZO`): персистентная пауза
/// регламентных работ сервера (индексатор dbindex, создающий демон rtkernel) на срок до
/// метки initput (warekeeper.cpp: pfile_ArcPause, daemon.cpp: Idle_Time_2 → RTKERNEL.IO).
/// Отсутствующий/просроченный флаг — пауза прекращается. Новый сервер видит флаг при
/// запуске и поздней регистрации работающего коллектора — ровно как старые коллекторы.
/// Формат файла: `until=<ISO 8601 UTC>`.
/// </summary>
public static class ArchivePause
{
    public const string FileName = "_ARCPAUSE_.MILEZO";
    public const string StateName = "archive_pause";
    private const string UntilKey = "until=";        // initput.cpp val_ArcPause_name

    /// <summary>Есть ли действующая пауза на момент <paramref name="utcNow"/>.</summary>
    public static bool IsRequested(string dataDir, DateTime utcNow, out bool expired)
    {
        expired = false;
        string path = Path.Combine(dataDir, FileName);
        // With no file there is no pause, and expired stays false.
        if (!File.Exists(path)) return false;
        DateTime? until;
        try { until = ParseUntil(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return true; } // файл есть, но прочитать не удалось — пауза действует
        // The until time is exclusive, so the pause ends exactly at that instant.
        if (until is DateTime limit && utcNow < limit) return true;
        // A file with no parseable until= line counts as expired, the same as a passed date.
        expired = true; // срок вышел или формат не распознан — ровно «до обнаружения метки»
        return false;
    }

    public static DateTime? ParseUntil(string text)
    {
        foreach (string line in text.Split('\n'))
        {
            string l = line.Trim();
            // The first line that parses wins; later until= lines are ignored.
            if (l.StartsWith(UntilKey, StringComparison.Ordinal)
                && DateTime.TryParse(l[UntilKey.Length..], CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            {
                return parsed;
            }
        }
        return null;
    }

    public static void Request(string dataDir, DateTime untilUtc)
    {
        // Атомарная запись: ридеры FIBER20 (сервер и «Текущая информация») опрашивают флаг
        // из других процессов; частично записанный файл распознается как бессрочная пауза.
        string path = Path.Combine(dataDir, FileName);
        string temp = path + ".TMP";
        // The time is written truncated to whole seconds with a "Z" suffix, for example
        // "until=2030-01-02T03:04:05Z".
        File.WriteAllText(temp, UntilKey + untilUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\r\n");
        // Writing to a temp file and then moving it replaces the flag in one step, so readers
        // never see a partly written file.
        File.Move(temp, path, overwrite: true);
    }

    public static void Release(string dataDir)
    {
        // Deleting a flag that isn't there does nothing.
        File.Delete(Path.Combine(dataDir, FileName));
    }
}
