/*
 * Tests for StandbyWatcher, which wakes a hibernating base when a request arrives in its exchange
 * folder. The watcher gets its notifier, service status, status-file state and service start
 * through delegates, so the fields below stand in for a real service. Each Poll moves new request
 * files aside, starts the service, and puts the requests back only once the server reports serving
 * with a fresh time.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class StandbyWatcherTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly BaseEntry _entry;
    private readonly List<string> _notices = [];
    private readonly List<string> _started = [];
    /// <summary>
    /// The service status text returned to the watcher; the tests change it between polls.
    /// </summary>
    private string? _service = "остановлен";
    /// <summary>
    /// The state and server time as the watcher would read them from the status file.
    /// </summary>
    private (string?, DateTime?) _state = ("standby", null);
    private readonly StandbyWatcher _watcher;

    public StandbyWatcherTests()
    {
        _entry = new BaseEntry
        {
            Name = "A", DataDir = _dir.Path("data"), BoxDir = _dir.Path("box"), ServiceSuffix = "A",
            ServerExe = _dir.Path("MilezoServer.exe"), Standby = new StandbyOptions { Enabled = true, IdleTimeoutMin = 1 },
        };
        Directory.CreateDirectory(Path.Combine(_entry.BoxDir, "user1"));
        // The start callback is locked because the watcher calls it off the test thread, and the
        // first test waits for it with SpinUntil.
        _watcher = new StandbyWatcher((_, text) => _notices.Add(text), _ => _service, _ => _state,
            name => { lock (_started) _started.Add(name); }, _dir.Path("store"), () => 0);
    }

    public void Dispose() => _dir.Dispose();

    private string Request => Path.Combine(_entry.BoxDir, "user1", "Q1.IN");

    [Fact]
    public void ARequestWakesASleepingBaseAndReturnsOnceItServes()
    {
        // An .IN file in a user folder is a request, and note.txt at the box root is not.
        File.WriteAllText(Request, "V");
        File.WriteAllText(Path.Combine(_entry.BoxDir, "note.txt"), "");
        _watcher.Poll([_entry]);
        // The request is taken away so the starting server does not clear it before it is served.
        Assert.False(File.Exists(Request)); // hidden from the server's start-up cleanup
        Assert.True(File.Exists(Path.Combine(_entry.BoxDir, "note.txt")));
        SpinWait.SpinUntil(() => { lock (_started) return _started.Count > 0; }, 5000);
        Assert.Equal(["MilezoServer-A"], _started);

        _service = "работает";
        // The service runs, but a serving state with a five-minute-old time is not yet taken as
        // the wake-up, so the request stays hidden.
        _state = ("serving", DateTime.Now.AddMinutes(-5)); // an old status does not count as the wake
        _watcher.Poll([_entry]);
        Assert.False(File.Exists(Request));
        _state = ("serving", DateTime.Now);
        // Only a current server time counts as the server being up, and at that point the request
        // returns to its folder.
        _watcher.Poll([_entry]);
        Assert.True(File.Exists(Request));
    }

    [Fact]
    public void ACrashedBaseIsNotStartedAndIsNotifiedOnce()
    {
        // A serving state whose time is an hour old while the service is stopped is treated as a
        // crash, not as standby.
        _state = ("serving", DateTime.Now.AddHours(-1));
        File.WriteAllText(Request, "V");
        // Two polls are made to show the notice is sent once and the service is never started.
        _watcher.Poll([_entry]);
        _watcher.Poll([_entry]);
        Assert.Empty(_started);
        Assert.Single(_notices);
        Assert.Contains("сервер упал", _notices[0]);
        Assert.False(File.Exists(Request)); // kept hidden until the administrator starts the server
    }
}
