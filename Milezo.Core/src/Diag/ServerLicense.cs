using System.Security.Cryptography;
using System.Text;

namespace Milezo.Core.Diag;

/// <summary>
/// Проверка лицензии сервера: файл MilezoServer.lic в папке сервера.
/// Без файла сервер работает в ознакомительном режиме (Demo). Файл, подпись которого
/// не удаётся проверить на этом компьютере, отвергается (Refuse): ключа проверки в
/// поставке нет, поэтому полноценный режим здесь не наступает.
/// </summary>
public static class ServerLicense
{
    public const string FileName = "MilezoServer.lic";

    /// <summary>
    /// Проверяет лицензию в <paramref name="folder"/>. <paramref name="machineCode"/> — код
    /// компьютера (null — свой), <paramref name="today"/> — дата проверки (null — сегодня).
    /// </summary>
    public static LicenseCheckResult Check(string folder, string? machineCode, DateTime? today)
    {
        string path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return new LicenseCheckResult(LicenseMode.Demo, null, null);
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new LicenseCheckResult(LicenseMode.Refuse, null, "файл лицензии не читается: " + ex.Message); }
        if (data.Length == 0) return new LicenseCheckResult(LicenseMode.Refuse, null, "файл лицензии пуст");
        return new LicenseCheckResult(LicenseMode.Refuse, null,
            "подпись файла лицензии не проверена для компьютера " + (machineCode ?? MachineCode() ?? "?"));
    }

    /// <summary>Код компьютера для запроса лицензии: свёртка имени машины и ОС; null — не определён.</summary>
    public static string? MachineCode()
    {
        try
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                Environment.MachineName.ToUpperInvariant() + "|" + Environment.OSVersion.Platform));
            var sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
