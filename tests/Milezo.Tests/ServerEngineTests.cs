/*
 * Runs the whole ServerEngine on a copy of the example base in demo mode and watches it from
 * outside through the status file, the box directory and the service pipe. Each test starts the
 * engine as a task, waits for a status state, drops requests and reads the answers. It then ends
 * the engine by W DOWN, the stop token, Once, idle exit or the demo limit, and checks the final
 * state. The shared Server collection keeps these tests from running in parallel with the process
 * tests.
 */
using System.Diagnostics;
using Milezo.Core.Diag;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Сервер целиком (ServerEngine.Run) на копии базы-примера в ознакомительном режиме: состояния файла
/// статуса, остановка, опции и работа, которую движок запускает сам.
/// </summary>
[Collection("Server")]
public sealed class ServerEngineTests : ExampleBase
{
    [Fact]
    public void W_down_stops_with_state_down_and_writes_the_image()
    {
        File.WriteAllText(Path.Combine(BoxDir, "old.IN"), "left over");
        var run = StartServer(Options());
        WaitState("serving");
        Assert.Empty(Directory.GetFiles(BoxDir));   // на старте box очищен
        Assert.Equal("demo", Status()["license"]);
        Assert.StartsWith("Пример", Status()["label"]);   // UTF-8, как его читает менеджер
        Drop("IVANOV·1111··W DOWN", "d");
        // run.Result is the exit code, and -1 marks a server that did not stop within 30 seconds.
        Assert.Equal(0, run.Wait(30_000) ? run.Result : -1);
        Assert.StartsWith("сеpвеp пpекpащает pаботу", Answer("d", 0));
        Assert.Equal("down", Status()["state"]);
        Assert.True(File.Exists(Path.Combine(DataDir, "_BASEIMG_.MILEZO")));
    }

    [Fact]
    public void No_base_image_rebuilds_and_writes_no_image()
    {
        var run = StartServer(Options() with { Once = true, NoBaseImage = true });
        Assert.Equal(0, run.Result);
        Assert.True(Status().ContainsKey("last_rebuild_time"));
        Assert.False(File.Exists(Path.Combine(DataDir, "_BASEIMG_.MILEZO")));
    }

    [Fact]
    public void Once_answers_the_requests_already_in_the_box_and_exits()
    {
        Drop("IVANOV·1111··V", "v");
        var run = StartServer(Options() with { Once = true });
        Assert.True(run.Wait(30_000));
        Assert.StartsWith("\"Финансы без проблем\"", Answer("v", 0));
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Idle_exit_writes_standby()
    {
        // 0.01 minutes is 0.6 seconds without requests, after which the engine exits with standby
        // rather than down.
        var run = StartServer(Options() with { IdleExitMinutes = 0.01 });
        Assert.True(run.Wait(30_000));
        Assert.Equal("standby", Status()["state"]);
    }

    [Fact]
    public void Demo_limit_stops_the_server_and_demo_left_counts_down()
    {
        // 0.06 minutes is 3.6 seconds, so the first reading taken just after serving falls between
        // 1 and 3 seconds, and the value is 0 once the server has stopped.
        var run = StartServer(Options(demoMinutes: 0.06));
        WaitState("serving");
        long first = long.Parse(Status()["demo_left_sec"]);
        Assert.InRange(first, 1, 3);
        Assert.True(run.Wait(30_000));
        Assert.Equal("0", Status()["demo_left_sec"]);
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Archive_pause_holds_file_and_pipe_requests_with_the_same_start_time_until_released()
    {
        var run = StartServer(Options());
        WaitState("serving");
        string start = Status()["start_time"];
        ArchivePause.Request(DataDir, DateTime.UtcNow.AddMinutes(5));
        WaitState(ArchivePause.StateName);
        // The pause does not restart the server, because start_time stays the same.
        Assert.Equal(start, Status()["start_time"]);
        Drop("IVANOV·1111··V", "p");
        var piped = Task.Run(() => AskPipe(ServerOptions.ServiceChannel, "IVANOV·1111··V\r\n"));
        // Neither the file request nor the pipe request is answered while the pause holds, and
        // both complete only after Release.
        Assert.Null(Answer("p", 1));
        Assert.False(piped.IsCompleted);
        ArchivePause.Release(DataDir);
        Assert.NotNull(Answer("p"));
        Assert.True(piped.Wait(10_000));
        Assert.StartsWith("\"Финансы", piped.Result);
        WaitState("serving");
        Stop.Cancel();
        run.Wait(30_000);
    }

    [Fact]
    public void W_on_holds_requests_W_off_reloads_the_base_and_the_stop_token_ends_with_state_down()
    {
        var run = StartServer(Options());
        WaitState("serving");
        Drop("IVANOV·1111··W ON", "on");
        Assert.StartsWith("состояние W ON", Answer("on"));
        Drop("PETROV·2222··V", "held");
        // Under W ON, requests from other users are not served and get an E-94 answer.
        Assert.StartsWith("E-94:", Answer("held"));
        Drop("IVANOV·1111··W OFF", "off");
        Assert.StartsWith("сеpвеp начал пеpезагpузку", Answer("off"));
        // Перечитанная база уже не в состоянии W ON.
        Drop("PETROV·2222··V", "v");
        Assert.StartsWith("\"Финансы", Answer("v"));
        Assert.True(File.Exists(Path.Combine(BoxDir, "off.ANS")));
        Stop.Cancel();
        Assert.Equal(0, run.Wait(30_000) ? run.Result : -1);
        Assert.Equal("down", Status()["state"]);
    }

    [Fact]
    public void Loop_freeze_stalls_the_loop_once()
    {
        var run = StartServer(Options() with { LoopFreeze = TimeSpan.FromSeconds(1) });
        WaitState("serving");
        var w = Stopwatch.StartNew();
        Drop("IVANOV·1111··V", "a");
        Assert.NotNull(Answer("a"));
        // LoopFreeze stalls the loop by one second before the first answer. The second request is
        // answered faster, so the stall happens only once.
        Assert.True(w.Elapsed >= TimeSpan.FromSeconds(1));
        w.Restart();
        Drop("IVANOV·1111··V", "b");
        Assert.NotNull(Answer("b"));
        Assert.True(w.Elapsed < TimeSpan.FromSeconds(1));
        Stop.Cancel();
        run.Wait(30_000);
    }
}
