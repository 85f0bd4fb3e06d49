using System.Diagnostics;
using System.Runtime.CompilerServices;
using Milezo.Core;
using Milezo.Core.Diag;
using Milezo.Core.Journal;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Сервер целиком (ServerEngine.Run) на копии базы-примера в ознакомительном режиме: состояния файла
/// статуса, остановка, опции и работа, которую движок запускает сам.
/// </summary>
[Collection("Server")]
public sealed class ServerEngineTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "h4-engine-" + Guid.NewGuid().ToString("N"));
    string DataDir => Path.Combine(_root, "base");
    string BoxDir => Path.Combine(_root, "box");
    readonly CancellationTokenSource _stop = new();

    public ServerEngineTests()
    {
        string src = Path.Combine(RepoRoot(), "example", "base");
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(DataDir, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        Directory.CreateDirectory(BoxDir);
    }

    internal static string RepoRoot([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", ".."));

    ServerOptions Options(double demoMinutes = 30) =>
        // Лицензия проверяется в каталоге без файла лицензии — ознакомительный режим, как у всех запусков здесь.
        new(DataDir, BoxDir, 0, null, ServerClock.System, null, false, null, ServerLicense.Check(_root, null, null), demoMinutes);

    Task<int> Start(ServerOptions opt) => Task.Run(() => ServerEngine.Run(opt, _stop.Token));

    Dictionary<string, string> Status()
    {
        var st = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(StatusFile.PathFor(DataDir)))
                if (line.IndexOf('=') is > 0 and var i) st[line[..i]] = line[(i + 1)..];
        }
        catch (IOException) { }
        return st;
    }

    void WaitState(string state, int seconds = 30)
    {
        var w = Stopwatch.StartNew();
        while (Status().GetValueOrDefault("state") != state)
        {
            Assert.True(w.Elapsed.TotalSeconds < seconds, $"нет состояния {state}, есть {Status().GetValueOrDefault("state")}");
            Thread.Sleep(50);
        }
    }

    void Drop(string request, string stem) =>
        File.WriteAllBytes(Path.Combine(BoxDir, stem + ".IN"), MilezoEncoding.Cp866.GetBytes(request + "\r\n"));

    string? Answer(string stem, int seconds = 10)
    {
        string path = Path.Combine(BoxDir, stem + ".ANS");
        var w = Stopwatch.StartNew();
        do
        {
            if (File.Exists(path) && !File.Exists(Path.Combine(BoxDir, stem + ".IN")))
                return MilezoEncoding.Cp866.GetString(File.ReadAllBytes(path));
            Thread.Sleep(50);
        } while (w.Elapsed.TotalSeconds < seconds);
        return null;
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void W_down_stops_with_state_down_and_the_image_is_read_at_next_start()
    {
        var run = Start(Options());
        WaitState("serving");
        Assert.Equal("demo", Status()["license"]);
        Drop("IVANOV·1111··W DOWN", "d");
        Assert.Equal(0, run.Wait(30_000) ? run.Result : -1);
        Assert.Equal("down", Status()["state"]);
        Assert.True(File.Exists(Path.Combine(DataDir, "_BASEIMG_.MILEZO")));
        Assert.True(Status().ContainsKey("last_rebuild_time"));

        // Образ прочитан — на старте итоги не пересобирались.
        run = Start(Options() with { Once = true });
        Assert.Equal(0, run.Result);
        Assert.False(Status().ContainsKey("last_rebuild_time"));
    }

    [Fact]
    public void No_base_image_rebuilds_and_writes_no_image()
    {
        var run = Start(Options() with { Once = true, NoBaseImage = true });
        Assert.Equal(0, run.Result);
        Assert.True(Status().ContainsKey("last_rebuild_time"));
        Assert.False(File.Exists(Path.Combine(DataDir, "_BASEIMG_.MILEZO")));
    }

    [Fact]
    public void Once_answers_the_requests_already_in_the_box_and_exits()
    {
        Drop("IVANOV·1111··V", "v");
        var run = Start(Options() with { Once = true });
        Assert.True(run.Wait(30_000));
        Assert.StartsWith("\"Финансы без проблем\"", Answer("v", 0));
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Stop_token_ends_with_state_down()
    {
        var run = Start(Options());
        WaitState("serving");
        _stop.Cancel();
        Assert.Equal(0, run.Wait(30_000) ? run.Result : -1);
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Idle_exit_writes_standby()
    {
        var run = Start(Options() with { IdleExitMinutes = 0.03 });
        Assert.True(run.Wait(30_000));
        Assert.Equal("standby", Status()["state"]);
    }

    [Fact]
    public void Demo_limit_stops_the_server_and_demo_left_counts_down()
    {
        var run = Start(Options(demoMinutes: 0.1));
        WaitState("serving");
        long first = long.Parse(Status()["demo_left_sec"]);
        Assert.InRange(first, 1, 6);
        Assert.True(run.Wait(30_000));
        Assert.Equal("0", Status()["demo_left_sec"]);
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Archive_pause_holds_requests_with_the_same_start_time_until_released()
    {
        var run = Start(Options());
        WaitState("serving");
        string start = Status()["start_time"];
        ArchivePause.Request(DataDir, DateTime.UtcNow.AddMinutes(5));
        WaitState(ArchivePause.StateName);
        Assert.Equal(start, Status()["start_time"]);
        Drop("IVANOV·1111··V", "p");
        Assert.Null(Answer("p", 2));
        ArchivePause.Release(DataDir);
        Assert.NotNull(Answer("p"));
        WaitState("serving");
        _stop.Cancel();
        run.Wait(30_000);
    }

    [Fact]
    public void W_off_reloads_the_base_and_keeps_its_answer()
    {
        var run = Start(Options());
        WaitState("serving");
        Drop("IVANOV·1111··W ON", "on");
        Assert.StartsWith("состояние W ON", Answer("on"));
        Drop("IVANOV·1111··W OFF", "off");
        Assert.StartsWith("сеpвеp начал пеpезагpузку", Answer("off"));
        // Перечитанная база уже не в состоянии W ON.
        Drop("PETROV·2222··V", "v");
        Assert.StartsWith("\"Финансы", Answer("v"));
        Assert.True(File.Exists(Path.Combine(BoxDir, "off.ANS")));
        _stop.Cancel();
        run.Wait(30_000);
    }

    [Fact]
    public void Loop_freeze_stalls_the_loop_once()
    {
        var run = Start(Options() with { LoopFreeze = TimeSpan.FromSeconds(2) });
        WaitState("serving");
        var w = Stopwatch.StartNew();
        Drop("IVANOV·1111··V", "a");
        Assert.NotNull(Answer("a"));
        Assert.True(w.Elapsed >= TimeSpan.FromSeconds(2));
        w.Restart();
        Drop("IVANOV·1111··V", "b");
        Assert.NotNull(Answer("b"));
        Assert.True(w.Elapsed < TimeSpan.FromSeconds(2));
        _stop.Cancel();
        run.Wait(30_000);
    }
}
