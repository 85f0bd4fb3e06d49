namespace Milezo.Server;

/// <summary>Размеры буферов именованных каналов сервера.</summary>
internal static class PipeBuffers
{
    /// <summary>Буфер приёма и передачи канала, байт.</summary>
    public const int BoxBytes = 64 * 1024;
}
