// Stand-in for System.Diagnostics.Eventing.Reader (EventLogQuery, EventLogReader, EventRecord,
// EventProperty, EventLogException, PathType; System.Core.dll), which Mono lacks. Compiled into the
// manager only off Windows; the source types take the place of System.Core's (warning CS0436). It
// reads the stand-in's event log, written by stubs/sc.exe: one event a line, tab-separated
// "time<TAB>id<TAB>param1<TAB>param2..." in <host dir>/eventlog/<log>.log, the host dir being
// $MILEZO_HOST_DIR or <temp>/milezo-host. The query text is not evaluated: the caller filters.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
    FilePath = 2,
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        PathType = pathType;
        Query = query;
    }

    internal string Path { get; }
    internal PathType PathType { get; }
    internal string Query { get; }
}

public sealed class EventProperty
{
    internal EventProperty(object value) => Value = value;
    public object Value { get; }
}

public class EventRecord : IDisposable
{
    internal EventRecord(int id, DateTime? timeCreated, IList<EventProperty> properties)
    {
        Id = id;
        TimeCreated = timeCreated;
        Properties = properties;
    }

    public int Id { get; }
    public DateTime? TimeCreated { get; }
    public IList<EventProperty> Properties { get; }
    public void Dispose() { }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> _records = new();

    public EventLogReader(EventLogQuery query)
    {
        var hostDir = Environment.GetEnvironmentVariable("MILEZO_HOST_DIR") is { Length: > 0 } dir
            ? dir : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "milezo-host");
        var file = query.PathType == PathType.FilePath
            ? query.Path : System.IO.Path.Combine(hostDir, "eventlog", query.Path + ".log");
        if (!File.Exists(file)) return;
        try
        {
            foreach (var line in File.ReadAllLines(file))
            {
                var fields = line.Split('\t');
                if (fields.Length < 2) continue;
                var properties = new List<EventProperty>();
                for (int i = 2; i < fields.Length; i++) properties.Add(new EventProperty(fields[i]));
                _records.Enqueue(new EventRecord(int.Parse(fields[1], CultureInfo.InvariantCulture),
                    DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    properties));
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            throw new EventLogException(ex.Message);
        }
    }

    public EventRecord? ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;

    public void Dispose() { }
}
