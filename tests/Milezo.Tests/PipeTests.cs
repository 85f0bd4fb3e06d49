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
        Assert.StartsWith("YES\r\n", AskPipe(ServerOptions.UserPath(1), "PETROV·2222··I\r\n"));
        Assert.StartsWith("YES\r\n", AskPipe(ServerOptions.UserPath(1), "PETROV·2222··I\r\n"));
    }
}
