namespace Milezo.Core.Box;

/// <summary>
/// Каталоги <c>TXA/A-JAN</c> … <c>TXA/L-DEC</c> — хранилище архивов основных
/// документов, физически одни на оба провода (002.2.14.3; GENERAL.PAS
/// <c>make_txa_files</c>).
/// </summary>
public static class TxaDirectories
{
    /// <summary>Двенадцать подкаталогов в порядке GENERAL.PAS.</summary>
    public static readonly string[] MonthDirs =
    [
        "A-JAN", "B-FEB", "C-MAR", "D-APR", "E-MAY", "F-JUN",
        "G-JUL", "H-AUG", "I-SEP", "J-OCT", "K-NOV", "L-DEC",
    ];

    /// <summary>Создаёт отсутствующие каталоги; недоступность терпима (002.2.4.3).</summary>
    public static void Ensure(string dataDir, Action<string>? log = null)
    {
        // The TXA root is created first so a failure there is logged once on its own, before each
        // month folder reports separately.
        TryCreate(Path.Combine(dataDir, "TXA"), log);
        foreach (string m in MonthDirs)
            TryCreate(Path.Combine(dataDir, "TXA", m), log);
    }

    private static void TryCreate(string path, Action<string>? log)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are swallowed and logged; any other exception still
            // propagates to the caller.
            log?.Invoke($"Не удалось создать каталог первичных документов {path}: {ex.Message}");
        }
    }
}
