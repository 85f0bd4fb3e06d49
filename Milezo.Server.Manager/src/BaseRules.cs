namespace Milezo.Server.Manager;

/// <summary>
/// Правила списка баз: каталоги разных баз не пересекаются (сервер читает запросы из каталога
/// обмена вместе с вложенными папками), и чужой файл состояния в каталоге новой базы.
/// </summary>
internal static class BaseRules
{
    /// <summary>Что делать с файлом _STATUS_.MILEZO, найденным в каталоге добавленной базы.</summary>
    public enum StatusAction
    {
        /// <summary>Ничего: файла нет или он принадлежит службе этой базы.</summary>
        None,
        /// <summary>Файл свежий, а службы нет: на базе работает сервер, запущенный не как служба.</summary>
        ServerRunningOutside,
        /// <summary>Файл старый и ничей — скорее всего, скопирован вместе с базой: предложить удалить.</summary>
        OfferDelete,
    }

    public static StatusAction CheckStatusFile(bool exists, bool serviceOnBase, bool fresh)
        => !exists || serviceOnBase ? StatusAction.None
            : fresh ? StatusAction.ServerRunningOutside
            : StatusAction.OfferDelete;

    /// <summary>Каталоги новой или изменённой базы против прочих баз списка; null — годятся, иначе текст для пользователя.</summary>
    public static string? CheckDirs(IEnumerable<BaseEntry> others, string dataDir, string boxDir)
    {
        foreach (var other in others)
        {
            if (Conflict(dataDir, boxDir, other) is { } reason)
                return "Нельзя: " + reason + ".\n\n" +
                       "Сервер базы берёт запросы из своего каталога обмена вместе с вложенными папками, " +
                       "поэтому каталоги разных баз и их каталоги обмена не должны лежать друг в друге.";
        }
        return null;
    }

    /// <summary>Базы списка, чьи каталоги пересекаются с каталогами других баз, и причины (для колонки службы).</summary>
    public static Dictionary<BaseEntry, List<string>> ListConflicts(IReadOnlyList<BaseEntry> entries)
    {
        var result = new Dictionary<BaseEntry, List<string>>();
        foreach (var entry in entries)
        {
            foreach (var other in entries)
            {
                if (ReferenceEquals(entry, other) || Conflict(entry.DataDir, entry.BoxDir, other) is not { } reason)
                    continue;
                if (!result.TryGetValue(entry, out var reasons)) result[entry] = reasons = new List<string>();
                reasons.Add(reason.ToUpperInvariant());
            }
        }
        return result;
    }

    private static string? Conflict(string dataDir, string boxDir, BaseEntry other)
    {
        if (ServerRegistry.SamePath(dataDir, other.DataDir))
            return $"тот же каталог базы, что у базы «{other.Name}»";
        if (ServerAccessPaths.IsUnder(boxDir, other.BoxDir) || ServerAccessPaths.IsUnder(other.BoxDir, boxDir))
            return $"каталог обмена пересекается с каталогом обмена базы «{other.Name}»";
        if (ServerAccessPaths.IsUnder(boxDir, other.DataDir))
            return $"каталог обмена внутри каталога базы «{other.Name}»";
        if (ServerAccessPaths.IsUnder(other.BoxDir, dataDir))
            return $"каталог обмена базы «{other.Name}» внутри каталога этой базы";
        return null;
    }
}
