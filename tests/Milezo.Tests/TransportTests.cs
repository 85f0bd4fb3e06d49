/*
 * Feeds request files through a BoxProcessor built over the example base, then checks the CP866
 * answers and what happens to each request file. Answers end in CRLF. The lines for denied access,
 * a busy mono channel and an internal error come from BoxProcessor constants.
 */
using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Транспорт box на копии базы-примера: файл запроса .IN → ответ .ANS в CP866, собранный так же,
/// как его собирает ServerEngine (права, план счетов, дерево видов операций, SimpleDirectives, BoxProcessor).
/// </summary>
public sealed class TransportTests : ExampleBase
{
    public TransportTests() => StartBox(Load(ServerClock.System));

    [Fact]
    public void Request_file_gets_answer_in_cp866_and_is_deleted()
    {
        Assert.Equal("\"Финансы без проблем\" V01.02 Иван Петров. Для Windows 8.1,10,11,Server 2012+\r\n", AskBox("IVANOV·1111··V"));
    }

    [Fact]
    public void Wrong_password_gives_E03()
    {
        Assert.Equal(BoxProcessor.AccessDeniedLine + "\r\n", AskBox("IVANOV·2222··I"));
    }

    [Fact]
    public void Mono_channel_refuses_other_channels_until_released()
    {
        // Requests are dropped under the names a and b. While a holds the monopoly, b gets the
        // busy line and a is still served.
        Assert.StartsWith("доступ к сеpвеpу монополизиpован", AskBox("IVANOV·1111··M ON", "a"));
        Assert.Equal(BoxProcessor.MonoChannelBusyLine + "\r\n", AskBox("PETROV·2222··V", "b"));
        Assert.StartsWith("\"Финансы", AskBox("IVANOV·1111··V", "a"));
        Assert.StartsWith("монополия на доступ к сеpвеpу снята", AskBox("IVANOV·1111··M OFF", "a"));
        Assert.StartsWith("\"Финансы", AskBox("PETROV·2222··V", "b"));
    }

    [Fact]
    public void Unwritable_answer_moves_request_to_BAD()
    {
        // A directory named x.ANS makes the answer unwritable. The request is therefore renamed to
        // x.BAD, and no .IN file is left.
        Directory.CreateDirectory(Path.Combine(BoxDir, "x.ANS"));
        Drop("IVANOV·1111··V", "x");
        Processor.ProcessNextBox(TimeSpan.Zero);
        Assert.True(File.Exists(Path.Combine(BoxDir, "x.BAD")));
        Assert.False(File.Exists(Path.Combine(BoxDir, "x.IN")));
    }

    /// <summary>
    /// Records the header it receives and then throws, so the test sees both the internal-error
    /// answer and the body lines that reached dispatch.
    /// </summary>
    sealed class Failing : IDirectiveDispatcher
    {
        public RequestHeader? Seen;
        public DispatchResult Dispatch(RequestHeader header) { Seen = header; throw new InvalidOperationException("boom"); }
    }

    [Fact]
    public void Dispatch_failure_answers_E04_and_G_body_reaches_dispatcher()
    {
        var failing = new Failing();
        StartBox(failing);
        Assert.Equal(BoxProcessor.InternalErrorLine + "\r\n", AskBox("IVANOV·1111··G X\r\nline 1\r\nline 2\r\n"));
        // The lines after the header arrive as CP866 byte arrays without their CRLF.
        Assert.Equal(new[] { "line 1", "line 2" }, failing.Seen!.FormBodyLines!.Select(l => MilezoEncoding.Cp866.GetString(l)));
    }
}
