using System.Diagnostics.CodeAnalysis;

namespace Milezo.Server;

/// <summary>
/// Блокировка каталога базы: файл _SRVNEW_.LCK, открытый без совместного доступа, пока сервер
/// работает. Второй сервер на той же базе файл не откроет (Program завершает его с кодом 3).
/// </summary>
internal static class ServerLock
{
    public const string FileName = "_SRVNEW_.LCK";

    public static bool TryAcquire(string dataDir, [NotNullWhen(true)] out IDisposable? serverLock)
    {
        try
        {
            serverLock = new FileStream(Path.Combine(dataDir, FileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Файл держит другой процесс.
            serverLock = null;
            return false;
        }
    }
}
