using System.Security.AccessControl;
using System.Security.Principal;

namespace Milezo.Server.Manager;

/// <summary>
/// Доступ серверов ФБП к папкам: службы работают под ограниченными записями «NT SERVICE\имя»,
/// собранными в локальную группу; группе выдаются права на изменение папок списка и каталогов
/// обмена и на чтение папок программы. Группа — через net.exe, права — через icacls.exe,
/// учётная запись службы — через sc.exe.
/// </summary>
public static class ServerAccess
{
    /// <summary>Итог применения: строки о сделанном, были ли ошибки, какие работающие службы перезапустить.</summary>
    public sealed class ApplyResult
    {
        public List<string> Lines { get; } = [];
        public bool Errors { get; set; }
        public List<string> RestartNeeded { get; } = [];

        internal void Error(string line)
        {
            Lines.Add(line);
            Errors = true;
        }
    }

    /// <summary>Создаёт локальную группу серверов, если её нет; возвращает вывод net.exe о группе со списком членов.</summary>
    public static string EnsureGroup(string groupName)
    {
        var (listCode, members) = ServiceControl.RunTool("net.exe", "localgroup", groupName);
        if (listCode == 0) return members;
        var (code, output) = ServiceControl.RunTool("net.exe", "localgroup", groupName, "/add",
            "/comment:Учётные записи служб серверов ФБП");
        if (code != 0)
            throw new InvalidOperationException($"Группа «{groupName}» не создана: {output.Trim()}");
        return ""; // новая группа пуста
    }

    /// <summary>SID группы; нет группы — IdentityNotMappedException.</summary>
    public static SecurityIdentifier GroupSid(string groupName)
        => (SecurityIdentifier)new NTAccount(groupName).Translate(typeof(SecurityIdentifier));

    /// <summary>У <paramref name="sid"/> есть разрешение <paramref name="rights"/> на папку и нет запрета.</summary>
    public static bool HasAccess(string dir, SecurityIdentifier sid, FileSystemRights rights)
    {
        var rules = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access)
            .GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Where(r => sid.Equals(r.IdentityReference))
            .ToList();
        FileSystemRights allowed = 0;
        foreach (var rule in rules)
        {
            if (rule.AccessControlType == AccessControlType.Deny && (rule.FileSystemRights & rights) != 0)
                return false;
            if (rule.AccessControlType == AccessControlType.Allow)
                allowed |= rule.FileSystemRights;
        }
        return (allowed & rights) == rights;
    }

    /// <summary>Снимает с папки права, выданные <paramref name="sid"/>.</summary>
    public static void Revoke(string folder, SecurityIdentifier sid)
    {
        var (code, output) = ServiceControl.RunTool("icacls.exe", folder, "/remove:g", "*" + sid.Value, "/C", "/Q");
        if (code != 0)
            throw new InvalidOperationException($"icacls: код {code}. {output.Trim()}");
    }

    /// <summary>
    /// Переводит службы на ограниченные записи в группе <paramref name="groupName"/> и выдаёт группе
    /// права: на изменение — папкам списка и каталогам обмена вне них, на чтение — папкам программы.
    /// Работающие службы, чья запись сменилась, попадают в RestartNeeded.
    /// </summary>
    public static ApplyResult Apply(IReadOnlyCollection<string> folders, IReadOnlyCollection<string> services,
        string programDir, Func<string, bool> isRunning, string groupName,
        IReadOnlyCollection<string> boxDirs, IReadOnlyCollection<string>? programDirs = null)
    {
        var result = new ApplyResult();
        string members;
        try { members = EnsureGroup(groupName); }
        catch (InvalidOperationException ex)
        {
            result.Error(ex.Message);
            return result;
        }

        foreach (var service in services)
        {
            var account = ServiceAccount.VirtualFor(service);
            try
            {
                if (!ServiceAccount.IsVirtual(ServiceAccount.Get(service), service))
                {
                    ServiceControl.SetAccount(service, account, null);
                    result.Lines.Add($"{service}: учётная запись {account}");
                    if (isRunning(service)) result.RestartNeeded.Add(service);
                }
                if (!members.Split('\n').Any(m => m.Trim().Equals(account, StringComparison.OrdinalIgnoreCase)))
                {
                    var (code, output) = ServiceControl.RunTool("net.exe", "localgroup", groupName, account, "/add");
                    if (code != 0) throw new InvalidOperationException(output.Trim());
                    result.Lines.Add($"{service}: {account} включена в группу «{groupName}»");
                }
            }
            catch (InvalidOperationException ex)
            {
                result.Error($"{service}: {ex.Message}");
            }
        }

        foreach (var folder in folders)
            Grant(result, folder, groupName, modify: true, create: false);
        foreach (var box in boxDirs.Where(b => b.Length > 0 && !ServerAccessPaths.IsCovered(b, folders)))
            Grant(result, box, groupName, modify: true, create: true);
        foreach (var dir in new[] { programDir }.Concat(programDirs ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
            Grant(result, dir, groupName, modify: false, create: false);
        return result;
    }

    /// <summary>Возвращает службам системную запись LocalSystem.</summary>
    public static ApplyResult RevertToSystem(IReadOnlyCollection<string> services, Func<string, bool> isRunning)
    {
        var result = new ApplyResult();
        foreach (var service in services)
        {
            if (ServiceAccount.IsSystem(ServiceAccount.Get(service))) continue;
            try
            {
                ServiceControl.SetAccount(service, ServiceAccount.LocalSystem, null);
                result.Lines.Add($"{service}: учётная запись {ServiceAccount.LocalSystem}");
                if (isRunning(service)) result.RestartNeeded.Add(service);
            }
            catch (InvalidOperationException ex)
            {
                result.Error($"{service}: {ex.Message}");
            }
        }
        if (result.Lines.Count == 0) result.Lines.Add("Все службы уже под системной записью.");
        return result;
    }

    /// <summary>
    /// Возвращает группе пропавшие права на папки списка, каталоги обмена баз вне них и папки
    /// программы; строки — о том, что восстановлено.
    /// </summary>
    public static List<string> Restore(IReadOnlyCollection<string> folders, IReadOnlyCollection<BaseEntry> entries,
        string programDir, string groupName, IReadOnlyCollection<string> programDirs)
    {
        var sid = GroupSid(groupName);
        var result = new ApplyResult();
        void Check(string dir, bool modify)
        {
            if (!Directory.Exists(dir) || ServerAccessPaths.IsNetwork(dir) || !ServerAccessPaths.SupportsAcl(dir)) return;
            if (!HasAccess(dir, sid, modify ? FileSystemRights.Modify : FileSystemRights.ReadAndExecute))
                Grant(result, dir, groupName, modify, create: false);
        }
        foreach (var folder in folders) Check(folder, true);
        foreach (var entry in entries.Where(e => e.BoxDir.Length > 0 && !ServerAccessPaths.IsCovered(e.BoxDir, folders)))
            Check(entry.BoxDir, true);
        foreach (var dir in new[] { programDir }.Concat(programDirs).Distinct(StringComparer.OrdinalIgnoreCase))
            Check(dir, false);
        return result.Lines.Select(line => "Права серверов ФБП восстановлены: " + line).ToList();
    }

    // Inherited by subfolders and files: (OI)(CI), M for modify, RX for read and execute.
    private static void Grant(ApplyResult result, string dir, string groupName, bool modify, bool create)
    {
        if (ServerAccessPaths.IsNetwork(dir))
        {
            result.Lines.Add($"{dir} — сетевая папка: права выдаются на том компьютере");
            return;
        }
        try
        {
            if (create) Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Error($"{dir} — не создана: {ex.Message}");
            return;
        }
        if (!Directory.Exists(dir))
        {
            result.Error($"{dir} — папки нет");
            return;
        }
        if (!ServerAccessPaths.SupportsAcl(dir))
        {
            result.Lines.Add($"{dir} — диск без прав доступа, доступ есть у всех");
            return;
        }
        var (code, output) = ServiceControl.RunTool("icacls.exe", dir, "/grant",
            groupName + ":(OI)(CI)" + (modify ? "M" : "RX"), "/C", "/Q");
        if (code != 0)
            result.Error($"{dir} — права не выданы: {output.Trim()}");
        else
            result.Lines.Add($"{dir} — {(modify ? "изменение" : "чтение")}");
    }
}
