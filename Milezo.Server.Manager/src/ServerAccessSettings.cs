using System.Text.Json;

namespace Milezo.Server.Manager;

/// <summary>
/// Список папок, до которых серверам ФБП нужен доступ (каталоги данных и выгрузок баз). Файл рядом с программой.
/// </summary>
public sealed class ServerAccessSettings
{
    public const string FileName = "MilezoManager.access.json";

    /// Папки списка с правами на изменение.
    public List<string> Folders { get; set; } = [];

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// A missing file, or JSON that yields null, gives an empty list.
    /// </summary>
    public static ServerAccessSettings Load(string path)
        => File.Exists(path)
            ? JsonSerializer.Deserialize<ServerAccessSettings>(File.ReadAllText(path)) ?? new ServerAccessSettings()
            : new ServerAccessSettings();

    public void Save(string path)
    {
        // The new contents go to a temporary file first. The old file is kept as .BAK, and only
        // then is the new file moved into place. If a step fails, the previous list survives
        // either in the file or in .BAK.
        var tmp = path + ".TMP";
        var bak = path + ".BAK";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        if (File.Exists(bak))
        {
            File.Delete(bak);
        }
        if (File.Exists(path))
        {
            File.Move(path, bak);
        }
        File.Move(tmp, path);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
