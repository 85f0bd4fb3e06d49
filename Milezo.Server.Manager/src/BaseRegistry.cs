using System.Text.Json;

namespace Milezo.Server.Manager;

/// <summary>
/// BaseRegistry — список установленных баз, хранимый в JSON-файле.
/// </summary>
public static class BaseRegistry
{
    public const string FileName = "MilezoManager.bases.json";

    /// <summary>Путь по умолчанию — рядом с запущенным Менеджером.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>Результат загрузки: записи + ошибка парсинга основного файла (null — его не было/валиден).</summary>
    public sealed record LoadResult(List<BaseEntry> Entries, string? Error);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Загружает реестр. Только основной файл (автовосстановления из .TMP нет);
    /// битый и отсутствующий файл → (пусто, ошибка/null).
    /// </summary>
    public static LoadResult Load(string path)
    {
        // A missing file is a normal first run: an empty list and no error, so the caller can tell
        // it apart from a damaged file.
        if (!File.Exists(path)) return new LoadResult([], null);
        try
        {
            // A file holding the JSON literal null yields an empty list rather than null entries.
            return new LoadResult(JsonSerializer.Deserialize<List<BaseEntry>>(File.ReadAllText(path)) ?? [], null);
        }
        catch (JsonException ex)
        {
            // Only parse errors are caught; read errors such as a locked file still reach the
            // caller.
            return new LoadResult([], ex.Message); // файл не трогаем
        }
    }

    /// <summary>
    /// Сохраняет реестр: запись во временный .TMP → целевой файл переименовывается в
    /// .BAK (предыдущая версия) → .TMP становится реестром. Защиты от гонки процессов нет.
    /// </summary>
    public static void Save(string path, List<BaseEntry> entries)
        => WriteSafely(path, JsonSerializer.Serialize(entries, JsonOptions));

    /// <summary>
    /// Запись файла списка: содержимое во временный .TMP → прежний файл становится .BAK →
    /// .TMP становится файлом. Так же сохраняется и список серверов.
    /// </summary>
    public static void WriteSafely(string path, string content)
    {
        string tmp = path + ".TMP";
        string bak = path + ".BAK";
        // The full new content is written before the current file is touched, so a failed write
        // leaves the registry as it was.
        File.WriteAllText(tmp, content);
        if (File.Exists(bak)) File.Delete(bak);
        // Between this move and the next one no registry file exists; Load would then report an
        // empty list.
        if (File.Exists(path)) File.Move(path, bak);
        File.Move(tmp, path);
    }
}
