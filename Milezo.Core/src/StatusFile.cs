using System.Text;

namespace Milezo.Shared;

/// <summary>
/// Файл статуса сервера <c>&lt;datadir&gt;/_STATUS_.MILEZO</c>: UTF-8, строка «ключ=значение»,
/// при каждой записи заменяется целиком. Читает его менеджер (BaseStatus).
/// </summary>
public static class StatusFile
{
    public const string FileName = "_STATUS_.MILEZO";

    public static string PathFor(string dataDir) => Path.Combine(dataDir, FileName);

    public static void Write(string path, IReadOnlyDictionary<string, string> values)
    {
        var sb = new StringBuilder();
        foreach (var (key, value) in values) sb.Append(key).Append('=').Append(value).Append("\r\n");
        // Запись во временный файл и замена одним шагом: читатель не застанет файл наполовину.
        string temp = path + ".TMP";
        File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
