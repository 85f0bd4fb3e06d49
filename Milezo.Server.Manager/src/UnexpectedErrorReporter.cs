namespace Milezo.Server.Manager;

/// <summary>
/// Реакция менеджера на непредвиденное исключение: сообщить — в журнал и
/// всплывающее оповещение с дедупликацией, — но процесс не завершать.
/// </summary>
internal sealed class UnexpectedErrorReporter
{
    /// <summary>Тихий период одного события, мс (10 минут).</summary>
    private const long QuietPeriodMs = 600_000;

    private readonly Action<string> _log;
    private readonly Func<long> _nowMs;
    private readonly Dictionary<string, long> _lastReported;
    private readonly object _gate = new();

    public UnexpectedErrorReporter(Action<string> log, Func<long>? nowMs = null)
    {
        _log = log;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _lastReported = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>Всплывающее оповещение: назначается после создания иконки трея.</summary>
    public Action<string, string>? Notify { get; set; }

    /// <summary>Сообщает об исключении; повтор того же события в тихий период подавляется.</summary>
    public void Report(Exception ex, string where)
    {
        // Message is part of the key, so one exception type with different messages is reported
        // separately.
        var key = where + "|" + ex.GetType().FullName + "|" + ex.Message;
        var now = _nowMs();
        // The check and the update run under one lock, so concurrent identical reports pass only
        // once; logging stays outside the lock.
        lock (_gate)
        {
            // Reported at 0 ms: a repeat at 599 999 ms is suppressed, one at 600 000 ms is
            // reported again.
            if (_lastReported.TryGetValue(key, out var last) && now - last < QuietPeriodMs)
                return;
            _lastReported[key] = now;
        }

        _log($"НЕПРЕДВИДЕННАЯ ОШИБКА ({where}), менеджер продолжает работу: {ex}");
        try
        {
            // Notify is null until the tray icon exists; until then the error only reaches the
            // log.
            Notify?.Invoke(
                "ФБП:Сервер — менеджер баз",
                $"Внутренняя ошибка ({where}): {ex.Message}. Подробности — в журнале менеджера.");
        }
        catch (Exception)
        {
            // Сбой самого оповещения пропускается: ошибку уже записал журнал.
        }
    }
}
