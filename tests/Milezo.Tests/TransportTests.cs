using System.Runtime.CompilerServices;
using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Транспорт box на копии базы-примера: файл запроса .IN → ответ .ANS в CP866, собранный так же,
/// как его собирает ServerEngine (права, план счетов, дерево видов операций, SimpleDirectives, BoxProcessor).
/// </summary>
public sealed class TransportTests : IDisposable
{
    internal readonly string Base = Path.Combine(Path.GetTempPath(), "h3-transport-" + Guid.NewGuid().ToString("N"));
    internal string BaseDir => Path.Combine(Base, "base");
    internal string BoxDir => Path.Combine(Base, "box");
    internal SimpleDirectives Directives = null!;
    internal BoxProcessor Processor = null!;
    internal readonly List<string> Log = new();

    public TransportTests()
    {
        string src = Path.Combine(RepoRoot(), "example", "base");
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(BaseDir, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        Directory.CreateDirectory(BoxDir);
        Start();
    }

    /// <summary>Загрузка базы и обработчика, как на старте сервера.</summary>
    internal void Start()
    {
        var clock = ServerClock.System;
        var rights = RightsTable.Load(Path.Combine(BaseDir, "_RIGHTS_.MILEZO"), ServerDateContext.Detect(BaseDir, clock).TrueMonth);
        var accounts = AccountTreeLoader.Load(Path.Combine(BaseDir, "ACNT.A3P"));
        var cas = CasTreeLoader.Load(Path.Combine(BaseDir, "CAS.RUL"));
        Directives = new SimpleDirectives(BaseDir, rights, 0, null, accounts.Count, true, false, false, clock, cas, accounts: accounts) { BoxDirPath = BoxDir };
        Processor = new BoxProcessor(rights, Directives) { TransportLog = Log.Add };
        Processor.ProcessBreakRequests(BoxDir);
    }

    static string RepoRoot([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", ".."));

    /// <summary>Кладёт запрос (· вместо байта 250) в box, даёт серверу его обработать и возвращает ответ.</summary>
    internal string Ask(string request, string stem = "client")
    {
        string file = Path.Combine(BoxDir, stem);
        File.WriteAllBytes(file + ".IN", MilezoEncoding.Cp866.GetBytes(request));
        Processor.ProcessNextBox(TimeSpan.FromSeconds(2));
        Assert.False(File.Exists(file + ".IN"));
        return MilezoEncoding.Cp866.GetString(File.ReadAllBytes(file + ".ANS"));
    }

    public void Dispose()
    {
        try { Directory.Delete(Base, true); } catch (IOException) { }
    }

    [Fact]
    public void Request_file_gets_answer_in_cp866_and_is_deleted()
    {
        Assert.Equal("\"Финансы без проблем\" V01.02 Иван Петров. Для Windows 8.1,10,11,Server 2012+\r\n", Ask("IVANOV·1111··V"));
    }

    [Fact]
    public void Wrong_password_gives_E03()
    {
        Assert.Equal(BoxProcessor.AccessDeniedLine + "\r\n", Ask("IVANOV·2222··I"));
    }

    [Fact]
    public void Mono_channel_refuses_other_channels_until_released()
    {
        Assert.StartsWith("доступ к сеpвеpу монополизиpован", Ask("IVANOV·1111··M ON", "a"));
        Assert.Equal(BoxProcessor.MonoChannelBusyLine + "\r\n", Ask("PETROV·2222··V", "b"));
        Assert.StartsWith("\"Финансы", Ask("IVANOV·1111··V", "a"));
        Assert.StartsWith("монополия на доступ к сеpвеpу снята", Ask("IVANOV·1111··M OFF", "a"));
        Assert.StartsWith("\"Финансы", Ask("PETROV·2222··V", "b"));
    }

    [Fact]
    public void W_on_holds_requests_and_W_down_stops()
    {
        Assert.StartsWith("состояние W ON", Ask("IVANOV·1111··W ON"));
        Assert.StartsWith("E-94:", Ask("PETROV·2222··V"));
        Assert.StartsWith("сеpвеp пpекpащает pаботу", Ask("IVANOV·1111··W DOWN"));
        Assert.True(Directives.DownRequested);
    }

    [Fact]
    public void Unwritable_answer_moves_request_to_BAD()
    {
        Directory.CreateDirectory(Path.Combine(BoxDir, "x.ANS"));
        File.WriteAllBytes(Path.Combine(BoxDir, "x.IN"), MilezoEncoding.Cp866.GetBytes("IVANOV·1111··V"));
        Processor.ProcessNextBox(TimeSpan.Zero);
        Assert.True(File.Exists(Path.Combine(BoxDir, "x.BAD")));
        Assert.False(File.Exists(Path.Combine(BoxDir, "x.IN")));
    }

    [Fact]
    public void Start_cleans_the_exchange_folder()
    {
        File.WriteAllText(Path.Combine(BoxDir, "old.IN"), "left over");
        new BoxProcessor(new RightsTable(), new StubDirectiveDispatcher()).ProcessBreakRequests(BoxDir);
        Assert.Empty(Directory.GetFiles(BoxDir));
    }

    [Fact]
    public void Pipe_client_gets_answer_on_its_stream()
    {
        var stream = new MemoryStream();
        stream.Write(MilezoEncoding.Cp866.GetBytes("PETROV·2222··V\r\n"));
        long end = stream.Position;
        stream.Position = 0;
        Processor.ProcessClient(stream);
        Assert.StartsWith("\"Финансы", MilezoEncoding.Cp866.GetString(stream.ToArray(), (int)end, (int)(stream.Length - end)));
    }

    sealed class Failing : IDirectiveDispatcher
    {
        public RequestHeader? Seen;
        public DispatchResult Dispatch(RequestHeader header) { Seen = header; throw new InvalidOperationException("boom"); }
    }

    [Fact]
    public void Dispatch_failure_answers_E04_and_G_body_reaches_dispatcher()
    {
        var failing = new Failing();
        Processor = new BoxProcessor(RightsTable.Load(Path.Combine(BaseDir, "_RIGHTS_.MILEZO")), failing);
        Processor.ProcessBreakRequests(BoxDir);
        Assert.Equal(BoxProcessor.InternalErrorLine + "\r\n", Ask("IVANOV·1111··G X\r\nline 1\r\nline 2\r\n"));
        Assert.Equal(new[] { "line 1", "line 2" }, failing.Seen!.FormBodyLines!.Select(l => MilezoEncoding.Cp866.GetString(l)));
    }
}
