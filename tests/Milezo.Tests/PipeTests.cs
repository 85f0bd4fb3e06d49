using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Именованные каналы сервера (ServerEngine.Run на копии базы-примера): запрос, как его шлёт клиент канала,
/// ответ в тот же канал; канал принимает подключения одно за другим (архивную паузу канал ждёт — см. ServerEngineTests).
/// </summary>
[Collection("Server")]
public sealed class PipeTests : ExampleBase
{
    public PipeTests()
    {
        StartServer(Options() with { NoBaseImage = true });
        WaitState("serving");
    }

    [Fact]
    public void Each_channel_answers_one_connection_after_another_and_G_gets_its_form()
    {
        Assert.Equal("Итого 3.0\r\n", AskPipe(ServerOptions.ServiceChannel, "IVANOV·1111··G X\r\nA=1+2\r\nИтого ^A^\r\n"));
        Assert.StartsWith("\"Финансы", AskPipe(ServerOptions.ServiceChannel, "IVANOV·1111··V\r\n"));
        Assert.StartsWith("YES\r\n", AskPipe(ServerOptions.UserChannel(1), "PETROV·2222··I\r\n"));
        Assert.StartsWith("YES\r\n", AskPipe(ServerOptions.UserChannel(1), "PETROV·2222··I\r\n"));
    }

    [Fact]
    public void M_ON_holds_the_channel_so_its_next_connection_releases_it()
    {
        AskPipe(ServerOptions.ServiceChannel, "IVANOV·1111··M ON\r\n");
        Assert.StartsWith("E-93", AskPipe(ServerOptions.UserChannel(1), "PETROV·2222··V\r\n"));
        Assert.Equal("монополия на доступ к сеpвеpу снята\r\n", AskPipe(ServerOptions.ServiceChannel, "IVANOV·1111··M OFF\r\n"));
    }
}
