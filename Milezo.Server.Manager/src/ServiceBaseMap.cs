using Microsoft.Win32;

namespace Milezo.Server.Manager;

/// <summary>
/// Службы серверов ФБП по сведениям Windows (раздел Services реестра): для каждой — исполняемый
/// файл и каталог базы из её командной строки. По ним видно, на какую базу смотрит какая служба.
/// </summary>
public static class ServiceBaseMap
{
    /// <summary>
    /// Службы серверов: по имени («MilezoServer», «MilezoServer-…») или по исполняемому файлу
    /// MilezoServer — с exe и каталогом базы (null, если в командной строке их нет).
    /// </summary>
    public static Dictionary<string, (string? serverExe, string? dataDir)> ReadImages()
    {
        var images = new Dictionary<string, (string? serverExe, string? dataDir)>(StringComparer.OrdinalIgnoreCase);
        using var services = Registry.LocalMachine.OpenSubKey(ServiceControl.ServicesKey);
        if (services is null) return images;
        foreach (var name in services.GetSubKeyNames())
        {
            using var key = services.OpenSubKey(name);
            if (key?.GetValue("ImagePath") is not string image) continue;
            var parsed = ParseImage(image);
            if (IsServerService(name, parsed.serverExe))
                images[name] = parsed;
        }
        return images;
    }

    internal static bool IsServerService(string name, string? serverExe)
        => name.Equals("MilezoServer", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("MilezoServer-", StringComparison.OrdinalIgnoreCase)
           || (serverExe is not null && Path.GetFileNameWithoutExtension(serverExe)
               .Equals("MilezoServer", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Разбор командной строки службы <c>"exe" "datadir" "boxdir" [опции]</c>: первые два аргумента,
    /// нормализованные.
    /// </summary>
    public static (string? serverExe, string? dataDir) ParseImage(string image)
    {
        var args = SplitArgs(Environment.ExpandEnvironmentVariables(image));
        string? exe = args.Count > 0 ? Normalize(args[0]) : null;
        // An option in the second place means the data folder was not given.
        string? dataDir = args.Count > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? Normalize(args[1]) : null;
        return (exe, dataDir);
    }

    // Splits as the C runtime does: quotes group, 2n backslashes before a quote give n and open or
    // close the quote, 2n+1 give n and a literal quote; other backslashes stay.
    internal static List<string> SplitArgs(string line)
    {
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\\')
            {
                int slashes = 0;
                while (i < line.Length && line[i] == '\\') { slashes++; i++; }
                if (i < line.Length && line[i] == '"')
                {
                    current.Append('\\', slashes / 2);
                    if (slashes % 2 == 1) current.Append('"');
                    else quoted = !quoted;
                }
                else
                {
                    current.Append('\\', slashes);
                    i--;
                }
                any = true;
            }
            else if (c == '"') { quoted = !quoted; any = true; }
            else if (c is ' ' or '\t' && !quoted)
            {
                if (any) args.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(c); any = true; }
        }
        if (any) args.Add(current.ToString());
        return args;
    }

    /// <summary>
    /// Прочие службы, направленные на каталог базы <paramref name="dataDir"/>, кроме
    /// <paramref name="ownService"/>. Карта «служба → каталог базы» — готовая или, если null, из ReadImages.
    /// </summary>
    public static List<string> OtherServicesFor(string dataDir, string ownService, Dictionary<string, string>? serviceToBase)
    {
        serviceToBase ??= ReadImages()
            .Where(kv => kv.Value.dataDir != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value.dataDir!, StringComparer.OrdinalIgnoreCase);
        return serviceToBase
            .Where(kv => !kv.Key.Equals(ownService, StringComparison.OrdinalIgnoreCase)
                         && ServerRegistry.SamePath(kv.Value, dataDir))
            .Select(kv => kv.Key)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Путь в единой форме для сравнений: полный, без кавычек и пробелов по краям и без
    /// разделителя в конце (кроме корня диска). Пустой остаётся пустым.
    /// </summary>
    public static string Normalize(string path)
    {
        var trimmed = path.Trim().Trim('"');
        if (trimmed.Length == 0) return "";
        string full;
        try { full = Path.GetFullPath(trimmed); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            full = trimmed;
        }
        var root = Path.GetPathRoot(full) ?? "";
        var tail = full.Substring(root.Length).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return root + tail;
    }
}
