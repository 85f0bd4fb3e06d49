namespace Milezo.Core.Box;

/// <summary>
/// Сканирование каталога box: список входных файлов .IN (с потолком InListMax) и очистка
/// обменных файлов процесса. Поиск без учёта регистра: к <see cref="MilezoAscii.UpCase(char)"/>
/// приводится имя файла, а образец уже прописан в верхнем регистре. Ошибки ввода-вывода
/// передаются в <c>log</c>, если он задан.
/// </summary>
public static class BoxScanner
{
    /// <summary>
    /// Ceiling on collected request files per scan; the scan stops as soon as the list reaches it,
    /// so later files wait for the next scan.
    /// </summary>
    public const int InListMax = 1024;

    public static List<string> Scan(string boxDir, Action<string>? log = null)
    {
        var list = new List<string>();
        // The suffix is passed in upper case because HasSuffix folds only the file name, never the
        // pattern.
        Collect(boxDir, list, ".IN", InListMax, log);
        return list;
    }

    /// <summary>
    /// Рекурсивный сбор всех .ANS каталога box, без потолка.
    /// </summary>
    public static List<string> ScanAnswers(string boxDir)
    {
        var list = new List<string>();
        // int.MaxValue acts as "no ceiling": the count check in Collect can never trip.
        Collect(boxDir, list, ".ANS", int.MaxValue, null);
        return list;
    }

    /// <summary>
    /// Очистка обменных файлов процесса: рекурсивное удаление файлов каталога box
    /// (сами каталоги остаются). Возвращает число удалённых файлов.
    /// </summary>
    public static int CleanExchangeFiles(string boxDir, Action<string>? log = null)
    {
        int deleted = 0;
        CleanDir(boxDir, log, ref deleted);
        return deleted;
    }

    /// <summary>
    /// Depth-first; directories are descended but never deleted, so the tree structure survives. A
    /// failing file is logged and skipped, and the count covers only successful deletes.
    /// </summary>
    private static void CleanDir(string dir, Action<string>? log, ref int deleted)
    {
        try
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
            {
                if (Directory.Exists(entry))
                {
                    // The recursive call has its own try, so an unreadable subdirectory aborts
                    // only that branch, not the parent's loop.
                    CleanDir(entry, log, ref deleted);
                    continue;
                }

                try
                {
                    File.Delete(entry);
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    log?.Invoke($"Транспорт: стартовая очистка box — не удалось удалить {entry}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            log?.Invoke($"Транспорт: стартовая очистка box — ошибка обхода {dir}: {ex.Message}");
        }
    }

    /// <summary>
    /// Суффикс имени — без учёта регистра латиницы. Образец уже прописан в верхнем регистре;
    /// <c>.</c> сравнивается как есть. Имя не длиннее суффикса не подходит.
    /// </summary>
    private static bool HasSuffix(string name, string suffix)
    {
        // A name equal to the suffix, such as ".IN", is rejected: at least one character must
        // precede it.
        if (name.Length <= suffix.Length)
        {
            return false;
        }

        int off = name.Length - suffix.Length;
        for (int j = 0; j < suffix.Length; j++)
        {
            char f = name[off + j];
            char p = suffix[j];
            // The dot is compared raw; every other character of the name goes through latin-only
            // case folding, so "a.in" matches ".IN".
            if (p != '.')
            {
                f = MilezoAscii.UpCase(f);
            }

            if (f != p)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Обход каталога: файл, чьё имя оканчивается на <paramref name="suffix"/>, добавляется
    /// (полный путь), подкаталог обходится рекурсивно. Сбор прекращается, как
    /// только набрано <paramref name="max"/>. Недоступный подкаталог пропускается
    /// с замечанием в <paramref name="log"/>.
    /// </summary>
    private static void Collect(string dir, List<string> list, string suffix, int max, Action<string>? log)
    {
        // Enumeration errors on the top-level directory are not caught here and reach the caller;
        // only subdirectory failures are logged.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            // Checked before each entry, so the list never exceeds max, and the check also cuts
            // off recursion once the limit is met.
            if (list.Count >= max)
            {
                return;
            }

            if (Directory.Exists(entry))
            {
                try
                {
                    Collect(entry, list, suffix, max, log);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    log?.Invoke($"Транспорт: обход box — подкаталог {entry} пропущен: {ex.Message}");
                }

                continue;
            }

            if (HasSuffix(Path.GetFileName(entry), suffix))
            {
                list.Add(entry);
            }
        }
    }
}
