using System.Diagnostics.Eventing.Reader;

namespace Milezo.Server.Manager;

/// <summary>
/// Сбои служб за последние сутки по журналу System: события диспетчера служб 7031 (служба неожиданно
/// завершилась, будет перезапущена) и 7034 (неожиданно завершилась). Счёт — по отображаемому имени
/// службы, первому параметру события.
/// </summary>
public static class ServiceCrashLog
{
    private const string Query =
        "*[System[Provider[@Name='Service Control Manager'] and (EventID=7031 or EventID=7034)" +
        " and TimeCreated[timediff(@SystemTime) <= 86400000]]]";

    public static Dictionary<string, int> CountLastDay()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var since = DateTime.Now.AddDays(-1);
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, Query));
        for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
        {
            using (record)
            {
                if (record.Id is not (7031 or 7034) || record.TimeCreated < since) continue;
                if (record.Properties.Count == 0 || record.Properties[0].Value is not string name) continue;
                counts[name] = counts.TryGetValue(name, out var n) ? n + 1 : 1;
            }
        }
        return counts;
    }
}
