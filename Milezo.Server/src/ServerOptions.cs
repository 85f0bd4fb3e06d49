using Milezo.Core.Diag;
using Milezo.Core.Journal;

namespace Milezo.Server;

/// <summary>Аргументы запуска сервера. LoopFreeze/MemTrimAfter/IdleExitMinutes — необязательные
/// таймауты; NoBaseImage — флаг --no-base-image.</summary>
internal sealed record ServerOptions(string DataDir, string BoxDir, long HdBios, string? ServerName,
    ServerClock Clock, bool[]? StoreFactsFlags, bool Once, string? LogPath, LicenseCheckResult License,
    double DemoMinutes)
{
    /// <summary>Лимит работы в ознакомительном режиме; null — без ограничения.</summary>
    public TimeSpan? DemoLimit => License.Mode == LicenseMode.Demo
        ? TimeSpan.FromMinutes(DemoMinutes) : null;

    // Необязательные параметры; без них — null/false.
    public TimeSpan? LoopFreeze { get; init; }
    /// <summary>
    /// Null means the option was not given; when set, the values parsed in Program are always
    /// positive.
    /// </summary>
    public TimeSpan? MemTrimAfter { get; init; }
    public double? IdleExitMinutes { get; init; }
    public bool NoBaseImage { get; init; }

    /// <summary>Предел работы рабочего цикла, мс (≤ 0 — без предела): лимит ознакомительного режима.</summary>
    public long RunMs => DemoLimit is { } limit ? (long)limit.TotalMilliseconds : 0;
    /// <summary>Сервер запущен из консоли, а не службой Windows.</summary>
    public bool HostMode => !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService();
    /// <summary>Тестовый режим; ни одна опция его не включает.</summary>
    public bool TestMode { get; init; }
    public int ReceiveBuffer { get; init; } = PipeBuffers.BoxBytes;
    public int SendBuffer { get; init; } = PipeBuffers.BoxBytes;

    /// <summary>Имя основного именованного канала сервера.</summary>
    public const string ServiceChannel = "MilezoServer";
    /// <summary>Канал пользователя с номером <paramref name="user"/>.</summary>
    public static string UserChannel(int user) => ServiceChannel + "." + user;

    // Режим полного лога ни одна опция не включает.
    public static bool FullLogMode => false;
    public static string FullLogName => "";
    public static int FullLogLimitMb => 0;
    /// <summary>Тестовый режим: предел памяти не задаётся.</summary>
    public static void TripMemoryCeiling() { }
}
