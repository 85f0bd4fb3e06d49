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
}
