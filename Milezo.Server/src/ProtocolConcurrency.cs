namespace Milezo.Server;

/// <summary>Размеры буферов именованных каналов сервера.</summary>
internal static class ProtocolConcurrency
{
    /// <summary>Буфер приёма и передачи канала, байт.</summary>
    public const int BoxBytes = 64 * 1024;
}
