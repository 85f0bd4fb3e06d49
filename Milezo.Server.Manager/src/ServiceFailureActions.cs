namespace Milezo.Server.Manager;

/// <summary>
/// Перезапуск службы при сбое (вкладка «Восстановление» службы Windows): не более двух попыток —
/// через 5 с и через 1 мин, счёт сбоев сбрасывается через сутки. Задаётся через sc.exe failure,
/// читается из значения FailureActions раздела службы.
/// </summary>
public static class ServiceFailureActions
{
    private const int ScActionRestart = 1;

    /// <summary>Среди действий при сбое есть перезапуск службы.</summary>
    public static bool GetRestartOnFailure(string serviceName)
    {
        using var key = ServiceControl.OpenServiceKey(serviceName);
        return key.GetValue("FailureActions") is byte[] blob && HasRestart(blob);
    }

    // SERVICE_FAILURE_ACTIONS as stored: reset period, two pointer slots, action count and a pointer
    // slot (4 bytes each), then the SC_ACTION pairs {type, delay}.
    internal static bool HasRestart(byte[] blob)
    {
        if (blob.Length < 20) return false;
        int count = BitConverter.ToInt32(blob, 12);
        for (int i = 0; i < count && 20 + 8 * i + 4 <= blob.Length; i++)
            if (BitConverter.ToInt32(blob, 20 + 8 * i) == ScActionRestart)
                return true;
        return false;
    }

    public static void SetRestartOnFailure(string serviceName, bool on)
    {
        // The third, empty action stops further restarts: otherwise Windows repeats the last action
        // for every later failure of the day.
        if (on)
            ServiceControl.RunSc("failure", serviceName, "reset=", "86400", "actions=", "restart/5000/restart/60000//0");
        else
            ServiceControl.RunSc("failure", serviceName, "reset=", "0", "actions=", "");
    }
}
