using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Milezo.Server.Manager;

/// <summary>
/// Один установленный экземпляр сервера данных: имя и исполняемый файл.
/// Каждому серверу нужна своя папка со своим файлом лицензии.
/// </summary>
public sealed class ServerInstall
{
    public string Name { get; set; } = "";
    /// <summary>Полный путь к исполняемому файлу сервера внутри его папки.</summary>
    public string Exe { get; set; } = "";
    /// <summary>
    /// Derived from Exe, so it is not stored in the JSON.
    /// </summary>
    [JsonIgnore] public string Folder => Path.GetDirectoryName(ServiceBaseMap.Normalize(Exe)) ?? "";
}

/// <summary>
/// Реестр установленных серверов данных: список и привязка к ним баз.
/// Файл списка — <c>MilezoManager.servers.json</c> рядом с файлом списка баз.
/// </summary>
public static class ServerRegistry
{
    public const string FileName = "MilezoManager.servers.json";

    /// <summary>Имя сервера, лежащего в папке самого менеджера.</summary>
    public const string ManagerFolderName = "папка менеджера";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Результат загрузки списка: серверы и текст ошибки разбора, если она была.</summary>
    public sealed record LoadResult(List<ServerInstall> Servers, string? Error);

    public static string PathNextTo(string basesPath)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(basesPath)) ?? AppContext.BaseDirectory, FileName);

    public static LoadResult Load(string path)
    {
        // A missing file is normal on first run: empty list, no error.
        if (!File.Exists(path)) return new LoadResult([], null);
        try
        {
            // A file containing JSON null also yields an empty list.
            return new LoadResult(JsonSerializer.Deserialize<List<ServerInstall>>(File.ReadAllText(path)) ?? [], null);
        }
        catch (JsonException ex)
        {
            return new LoadResult([], ex.Message);
        }
    }

    public static void Save(string path, List<ServerInstall> servers)
        => BaseRegistry.WriteSafely(path, JsonSerializer.Serialize(servers, JsonOptions));

    public static ServerInstall? Find(IEnumerable<ServerInstall> servers, string name)
        => servers.FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    internal static bool SamePath(string a, string b)
        => string.Equals(ServiceBaseMap.Normalize(a), ServiceBaseMap.Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Базы, привязанные к серверу по имени.</summary>
    public static List<BaseEntry> BasesOf(IEnumerable<BaseEntry> entries, ServerInstall server)
        => entries.Where(e => string.Equals(e.Server, server.Name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Связывает базу с сервером — имя и исполняемый файл.</summary>
    public static void Assign(BaseEntry entry, ServerInstall server)
    {
        entry.Server = server.Name;
        entry.ServerExe = ServiceBaseMap.Normalize(server.Exe);
    }

    /// <summary>
    /// Проверяет новый или изменённый сервер на конфликты; null, если всё годится.
    /// <paramref name="editing"/> — сервер, который правят: его папка и имя уже
    /// заняты им самим и конфликтом не считаются.
    /// </summary>
    public static string? Validate(IEnumerable<ServerInstall> servers, string name, string exe, ServerInstall? editing)
    {
        name = name.Trim();
        exe = exe.Trim();
        // Compared by reference, so the server being edited never conflicts with its own name or
        // folder.
        var others = servers.Where(s => s != editing).ToList();

        if (name.Length == 0) return "Укажите имя сервера.";
        if (Find(others, name) is not null) return $"Сервер «{name}» уже есть в списке.";
        if (exe.Length == 0) return "Укажите исполняемый файл сервера.";
        if (!Path.IsPathFullyQualified(exe)) return "Укажите полный путь к исполняемому файлу сервера.";
        if (!File.Exists(exe)) return "Исполняемый файл сервера не найден:\r\n" + exe;

        var folder = Path.GetDirectoryName(ServiceBaseMap.Normalize(exe)) ?? "";
        // One license file lives in each folder, so two servers may never share a folder.
        var clash = others.FirstOrDefault(s => SamePath(s.Folder, folder));
        if (clash is not null)
            return $"Папка {folder} уже занята сервером «{clash.Name}».\r\n" +
                   "Каждый сервер должен лежать в своей папке со своим файлом лицензии MilezoServer.lic.";
        return null;
    }

    /// <summary>Прочие серверы, лежащие в той же папке, что и данный.</summary>
    public static List<ServerInstall> FolderClashes(IEnumerable<ServerInstall> servers, ServerInstall server)
        => servers.Where(s => s != server && SamePath(s.Folder, server.Folder)).ToList();

    /// <summary>
    /// Привязывает базы без известного сервера к записи реестра по исполняемому файлу
    /// их службы, заводя недостающие записи, и обновляет у баз путь к исполняемому
    /// файлу сервера. Возвращает, менялось ли что-нибудь.
    /// </summary>
    public static bool Reconcile(List<ServerInstall> servers, List<BaseEntry> entries,
        string managerDir, Func<string, string?>? serviceExe = null)
    {
        var changed = false;
        foreach (var e in entries)
        {
            // A blank name, or a name missing from the registry, both lead to rebinding by
            // executable path.
            var server = e.Server.Trim().Length > 0 ? Find(servers, e.Server) : null;
            if (server is null)
            {
                // Исполняемый файл службы, если он известен, иначе — путь по умолчанию для базы.
                var serverExe = serviceExe?.Invoke(e.ServiceName);
                var exe = serverExe is { Length: > 0 } ? ServiceBaseMap.Normalize(serverExe) : ServiceControl.ServerExeFor(e, managerDir);
                // An existing record with the same executable is reused before a new one is
                // created.
                server = servers.FirstOrDefault(s => SamePath(s.Exe, exe));
                if (server is null)
                {
                    // If the folder name is taken, a numbered variant is used. For example, "bin"
                    // becomes "bin (2)".
                    server = new ServerInstall { Name = UniqueName(servers, NameForFolder(exe, managerDir)), Exe = exe };
                    servers.Add(server);
                }
                e.Server = server.Name;
                changed = true;
            }
            // Runs for already-bound bases too, so their stored path follows edits to the server's
            // executable. The ordinal comparison also rewrites paths that differ only in case.
            var folderExe = ServiceBaseMap.Normalize(server.Exe);
            if (!string.Equals(e.ServerExe, folderExe, StringComparison.Ordinal))
            {
                e.ServerExe = folderExe;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Имя сервера по папке его исполняемого файла: папка менеджера — общее имя,
    /// остальные — имя папки, а если оно пусто — весь путь.
    /// </summary>
    private static string NameForFolder(string exe, string managerDir)
    {
        // Falls back to the whole path when no parent directory can be taken.
        var folder = Path.GetDirectoryName(ServiceBaseMap.Normalize(exe)) ?? exe;
        if (SamePath(folder, managerDir)) return ManagerFolderName;
        var name = new DirectoryInfo(folder).Name;
        return name.Length > 0 ? name : folder;
    }

    internal static string UniqueName(IEnumerable<ServerInstall> servers, string baseName)
    {
        var list = servers.ToList();
        if (Find(list, baseName) is null) return baseName;
        // Numbering starts at 2 because the bare name counts as the first. The loop ends because
        // the list is finite.
        for (var i = 2; ; i++)
        {
            var candidate = $"{baseName} ({i})";
            if (Find(list, candidate) is null) return candidate;
        }
    }

    /// <summary>Переименование сервера тащит за собой привязку баз.</summary>
    public static void Rename(ServerInstall server, IEnumerable<BaseEntry> entries, string newName)
    {
        // Bases must be rebound first: BasesOf matches on the old server.Name, so renaming the
        // server first would find no bases.
        foreach (var e in BasesOf(entries, server)) e.Server = newName.Trim();
        server.Name = newName.Trim();
    }

    /// <summary>Описание состояния лицензии сервера для показа.</summary>
    public static string LicenseText(ServerInstall server)
    {
        // Without the executable, no license check is made.
        if (!File.Exists(server.Exe)) return "исполняемый файл не найден";

        var license = Milezo.Core.Diag.ServerLicense.Check(server.Folder, null, null);
        return license.Mode switch
        {
            Milezo.Core.Diag.LicenseMode.Full => "полноценная" + (string.IsNullOrEmpty(license.Client) ? "" : " (" + license.Client + ")"),
            Milezo.Core.Diag.LicenseMode.Demo => "НЕТ — ознакомительный режим, 30 минут до остановки",
            Milezo.Core.Diag.LicenseMode.Refuse => "ОТКАЗ: " + license.RefuseReason,
            _ => "—",
        };
    }

    /// <summary>
    /// Копирует файл лицензии в папки всех серверов и сообщает результат по каждой.
    /// Файл, который уже лежит на месте назначения, не копируется. Одна папка под
    /// несколькими записями реестра учитывается один раз.
    /// </summary>
    public static (List<string> Lines, bool Problems) CopyLicense(string licenseFile, IEnumerable<ServerInstall> servers)
    {
        var lines = new List<string>();
        var problems = false;
        // Folder is already normalized, so duplicate folders differing only in case collapse into
        // one copy.
        foreach (var folder in servers.Select(s => s.Folder).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var target = Path.Combine(folder, "MilezoServer.lic");
            try
            {
                // Copying a file onto itself is skipped, and that folder is still reported as
                // installed.
                if (!SamePath(licenseFile, target)) File.Copy(licenseFile, target, true);
                lines.Add(target + " — установлена");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems = true;
                lines.Add(target + " — НЕ установлена: " + ex.Message);
            }
        }
        return (lines, problems);
    }
}
