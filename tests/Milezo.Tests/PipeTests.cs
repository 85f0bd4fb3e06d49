using System.Diagnostics;
using System.IO.Pipes;
using Milezo.Core;
using Milezo.Core.Diag;
using Milezo.Core.Journal;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Именованные каналы сервера (ServerEngine.Run на копии базы-примера): запрос, как его шлёт клиент канала,
/// ответ в тот же канал; канал принимает подключения одно за другим и ждёт архивную паузу.
/// </summary>
[Collection("Server")]
public sealed class PipeTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "h9-pipes-" + Guid.NewGuid().ToString("N"));
    string DataDir => Path.Combine(_root, "base");
    readonly CancellationTokenSource _stop = new();
    readonly Task<int> _run;

    public PipeTests()
    {
        string src = Path.Combine(ServerEngineTests.RepoRoot(), "example", "base");
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(DataDir, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        var opt = new ServerOptions(DataDir, Path.Combine(_root, "box"), 0, null, ServerClock.System, null, false, null,
            ServerLicense.Check(_root, null, null), 30) { NoBaseImage = true };
        _run = Task.Run(() => ServerEngine.Run(opt, _stop.Token));
        var w = Stopwatch.StartNew();
        while (!File.Exists(StatusFile.PathFor(DataDir)) || !File.ReadAllText(StatusFile.PathFor(DataDir)).Contains("state=serving"))
        {
            Assert.True(w.Elapsed.TotalSeconds < 30, "сервер не начал работу");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _run.Wait(30_000);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    static string Ask(string channel, string request)
    {
        using var pipe = new NamedPipeClientStream(".", channel, PipeDirection.InOut);
        pipe.Connect(10_000);
        pipe.Write(MilezoEncoding.Cp866.GetBytes(request));
        using var answer = new MemoryStream();
        pipe.CopyTo(answer);
        return MilezoEncoding.Cp866.GetString(answer.ToArray());
    }

    [Fact]
    public void Each_channel_answers_one_connection_after_another_and_G_gets_its_form()
    {
        Assert.Equal("Итого 3.0\r\n", Ask(ServerOptions.ServiceChannel, "IVANOV·1111··G X\r\nA=1+2\r\nИтого ^A^\r\n"));
        Assert.StartsWith("\"Финансы", Ask(ServerOptions.ServiceChannel, "IVANOV·1111··V\r\n"));
        Assert.StartsWith("YES\r\n", Ask(ServerOptions.UserPath(1), "PETROV·2222··I\r\n"));
        Assert.StartsWith("YES\r\n", Ask(ServerOptions.UserPath(1), "PETROV·2222··I\r\n"));
    }

    [Fact]
    public void A_pipe_request_waits_out_the_archive_pause()
    {
        ArchivePause.Request(DataDir, DateTime.UtcNow.AddMinutes(5));
        var w = Stopwatch.StartNew();
        while (!File.ReadAllText(StatusFile.PathFor(DataDir)).Contains("state=" + ArchivePause.StateName))
        {
            Assert.True(w.Elapsed.TotalSeconds < 30, "нет архивной паузы");
            Thread.Sleep(50);
        }
        var asked = Task.Run(() => Ask(ServerOptions.ServiceChannel, "IVANOV·1111··V\r\n"));
        Assert.False(asked.Wait(1500));
        ArchivePause.Release(DataDir);
        Assert.True(asked.Wait(10_000));
        Assert.StartsWith("\"Финансы", asked.Result);
    }
}
