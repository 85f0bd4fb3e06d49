namespace Milezo.Server.Manager;

/// <summary>
/// Журнал самого менеджера: MilezoManager.log рядом с программой, строка на событие
/// с датой и временем. Пишется из окна, таймеров и фоновых задач.
/// </summary>
internal static class ManagerLog
{
    public const string FileName = "MilezoManager.log";

    private static readonly object Gate = new();

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
        lock (Gate)
        {
            // Журнал не должен ронять менеджер: недоступный файл — запись пропускается.
            try { File.AppendAllText(DefaultPath, line); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
