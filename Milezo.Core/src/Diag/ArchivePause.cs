using System.Globalization;

namespace Milezo.Core.Diag;

/// <summary>
/// Флаг архивной паузы `_ARCPAUSE_.MILEZO`: пока он есть, сервер не обслуживает запросы,
/// самое позднее до срока, записанного во флаге.
/// Отсутствующий/просроченный флаг — пауза прекращается.
/// Формат файла: `until=<ISO 8601 UTC>`.
/// </summary>
public static class ArchivePause
{
    public const string FileName = "_ARCPAUSE_.MILEZO";
    public const string StateName = "archive_pause";
    private const string UntilKey = "until=";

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
        expired = true; // срок вышел или формат не распознан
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
        // Атомарная запись: сервер опрашивает флаг из другого процесса; частично записанный
        // файл без строки until= считался бы просроченным.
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
