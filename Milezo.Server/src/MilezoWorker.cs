using Microsoft.Extensions.Hosting;

namespace Milezo.Server;

/// <summary>IHostedService поверх ServerEngine.Run. Движок выполняется в фоновом потоке, любое исключение
/// перехватывается (ExitCode = 2), а в finally всегда вызывается StopApplication — иначе хост ждал бы
/// остановки после завершения Run.
/// ExitCode — значение, которое вернул ServerEngine.Run.</summary>
internal sealed class MilezoWorker(ServerOptions options, IHostApplicationLifetime lifetime) : BackgroundService
{
    public int ExitCode { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Run is synchronous, so it is moved to the thread pool to avoid blocking host
            // startup. CancellationToken.None makes sure the task always starts even if a stop was
            // already requested; the engine watches stoppingToken itself.
            ExitCode = await Task.Run(() => ServerEngine.Run(options, stoppingToken),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Необработанная ошибка сервера: {ex}");
            // Exit code 2 marks an engine crash, distinct from 1, 3 and 4 in Program.
            ExitCode = 2;
        }
        finally
        {
            // Процесс завершается при любом исходе работы движка.
            lifetime.StopApplication();
        }
    }
}
