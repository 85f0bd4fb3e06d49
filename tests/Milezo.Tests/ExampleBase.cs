using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Diag;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Копия базы-примера во временном каталоге (base — данные, box — обмен) и то, что тесты делают с ней так же,
/// как сервер: загрузка, как в ServerEngine, запросы в CP866 (· — байт 250) файлом в box или прямо директивам,
/// и сервер целиком (ServerEngine.Run) с его файлом статуса.
/// </summary>
public abstract class ExampleBase : IDisposable
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "milezo-test-" + Guid.NewGuid().ToString("N"));
    internal string DataDir => Path.Combine(Root, "base");
    internal string BoxDir => Path.Combine(Root, "box");
    internal readonly CancellationTokenSource Stop = new();
    internal RightsTable Rights = null!;
    internal BoxProcessor Processor = null!;
    Task<int>? _server;

    protected ExampleBase()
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

    public void Dispose()
    {
        Stop.Cancel();
        _server?.Wait(30_000);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    internal static string RepoRoot([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", ".."));

    internal static byte[] Cp866(string text) => MilezoEncoding.Cp866.GetBytes(text);

    /// <summary>База и директивы, как их загружает ServerEngine на старте.</summary>
    internal SimpleDirectives Load(ServerClock clock)
    {
        TxaDirectories.Ensure(DataDir);
        Rights = RightsTable.Load(Path.Combine(DataDir, "_RIGHTS_.MILEZO"), ServerDateContext.Detect(DataDir, clock).TrueMonth);
        var accounts = AccountTreeLoader.Load(Path.Combine(DataDir, "ACNT.A3P"));
        return new SimpleDirectives(DataDir, Rights, 0, null, accounts.Count, true, false, false, clock,
            CasTreeLoader.Load(Path.Combine(DataDir, "CAS.RUL")), accounts: accounts) { BoxDirPath = BoxDir };
    }

    /// <summary>Директивы на 15 марта 2025 (март — текущий месяц), которым тесты шлют запросы прямо.</summary>
    internal SimpleDirectives Directives = null!;

    internal void StartDirectives() => Directives = Load(ServerClock.Fixed(2025, 3, 15));

    /// <summary>Запрос прямо директивам (для G — со строками формы); строки ответа через \n.</summary>
    internal string Ask(string directive, string user = "IVANOV", string pswd = "1111", string desire = "", params string[] body)
    {
        var header = RequestHeader.Parse(Cp866(user + "·" + pswd + "·" + desire + "·" + directive));
        if (body.Length > 0)
            header.FormBodyLines = body.Select(Cp866).ToList();
        var r = Directives.Dispatch(header);
        return string.Join("\n", r.Lines) + r.TrailingFragment;
    }

    /// <summary>Обработчик box над директивами, как на старте сервера (стартовая очистка box).</summary>
    internal void StartBox(IDirectiveDispatcher directives)
    {
        Processor = new BoxProcessor(Rights, directives);
        Processor.ProcessBreakRequests(BoxDir);
    }

    /// <summary>Кладёт запрос в box, даёт обработчику его обработать и возвращает ответ.</summary>
    internal string AskBox(string request, string stem = "client")
    {
        Drop(request, stem);
        Processor.ProcessNextBox(TimeSpan.FromSeconds(2));
        Assert.False(File.Exists(Path.Combine(BoxDir, stem + ".IN")));
        return MilezoEncoding.Cp866.GetString(File.ReadAllBytes(Path.Combine(BoxDir, stem + ".ANS")));
    }

    /// <summary>Кладёт файл запроса stem.IN в box.</summary>
    internal void Drop(string request, string stem) => File.WriteAllBytes(Path.Combine(BoxDir, stem + ".IN"), Cp866(request));

    /// <summary>Ответ stem.ANS, как только запрос обработан (null, если его нет за seconds).</summary>
    internal string? Answer(string stem, double seconds = 10)
    {
        string path = Path.Combine(BoxDir, stem + ".ANS");
        var w = Stopwatch.StartNew();
        do
        {
            if (File.Exists(path) && !File.Exists(Path.Combine(BoxDir, stem + ".IN")))
                return MilezoEncoding.Cp866.GetString(File.ReadAllBytes(path));
            Thread.Sleep(20);
        } while (w.Elapsed.TotalSeconds < seconds);
        return null;
    }

    /// <summary>Запрос клиента именованного канала: пишет его сразу и читает ответ до закрытия канала сервером.</summary>
    internal static string AskPipe(string channel, string request)
    {
        using var pipe = new NamedPipeClientStream(".", channel, PipeDirection.InOut);
        pipe.Connect(10_000);
        pipe.Write(Cp866(request));
        using var answer = new MemoryStream();
        pipe.CopyTo(answer);
        return MilezoEncoding.Cp866.GetString(answer.ToArray());
    }

    // Лицензия проверяется в каталоге без файла лицензии — ознакомительный режим, как у всех запусков здесь.
    internal ServerOptions Options(double demoMinutes = 30) =>
        new(DataDir, BoxDir, 0, null, ServerClock.System, null, false, null, ServerLicense.Check(Root, null, null), demoMinutes);

    internal Task<int> StartServer(ServerOptions opt) => _server = Task.Run(() => ServerEngine.Run(opt, Stop.Token));

    /// <summary>Файл статуса &lt;datadir&gt;/_STATUS_.MILEZO, как его читает менеджер: строки key=value.</summary>
    internal Dictionary<string, string> Status()
    {
        var st = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(DataDir, "_STATUS_.MILEZO"), System.Text.Encoding.UTF8))
                if (line.IndexOf('=') is > 0 and var i) st[line[..i]] = line[(i + 1)..];
        }
        catch (IOException) { }
        return st;
    }

    internal void WaitState(string state, int seconds = 30)
    {
        var w = Stopwatch.StartNew();
        while (Status().GetValueOrDefault("state") != state)
        {
            Assert.True(w.Elapsed.TotalSeconds < seconds, $"нет состояния {state}, есть {Status().GetValueOrDefault("state")}");
            Thread.Sleep(20);
        }
    }
}
