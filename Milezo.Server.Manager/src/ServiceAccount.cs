using Microsoft.Win32;

namespace Milezo.Server.Manager;

/// <summary>
/// Учётная запись, под которой работает служба (ObjectName раздела службы): системная LocalSystem
/// или ограниченная виртуальная «NT SERVICE\имя службы».
/// </summary>
public static class ServiceAccount
{
    public const string LocalSystem = "LocalSystem";

    /// <summary>Виртуальная учётная запись службы: у неё только права, выданные явно.</summary>
    public static string VirtualFor(string serviceName) => @"NT SERVICE\" + serviceName;

    /// <summary>Учётная запись службы; null — службы нет или запись не указана.</summary>
    public static string? Get(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServiceControl.ServicesKey + @"\" + serviceName);
        return key?.GetValue("ObjectName") as string;
    }

    /// <summary>Системная запись; служба без указанной записи работает под LocalSystem.</summary>
    public static bool IsSystem(string? account)
        => account is null
           || account.Equals(LocalSystem, StringComparison.OrdinalIgnoreCase)
           || account.Equals(@".\LocalSystem", StringComparison.OrdinalIgnoreCase)
           || account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase);

    public static bool IsVirtual(string? account, string serviceName)
        => account is not null && account.Equals(VirtualFor(serviceName), StringComparison.OrdinalIgnoreCase);

    /// <summary>Описание записи для списка служб.</summary>
    public static string Describe(string? account, string serviceName)
    {
        if (IsSystem(account)) return "системная (LocalSystem) — полные права на компьютер";
        if (IsVirtual(account, serviceName)) return "ограниченная: " + account;
        return account!;
    }
}
