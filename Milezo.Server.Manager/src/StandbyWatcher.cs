/*
 * Keeps requests for sleeping bases and wakes the server when one arrives. For each base with
 * standby enabled and supported, Poll reads the service status. While the service is stopped or
 * starting, .REQ and .IN files move from the base's box into a per-service folder under the store
 * root. When the service is stopped and the base's own state reads standby, a start is launched on
 * a background task. A later poll that sees the service running with a fresh serving state moves
 * the files back. A failed or timed-out start returns the files, sends a notice and backs off for
 * five minutes.
 */
namespace Milezo.Server.Manager;

// Сторож гибернации: менеджер следит за каталогом обмена базы, пока сервер спит.
// Прибывший запрос — запросы прячутся от стартовой очистки, служба запускается,
// и после подъёма сервера менеджер возвращает спрятанные запросы в обменник.
internal sealed class StandbyWatcher
{
    private static readonly TimeSpan BackoffAfterFailure = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A start that is not confirmed within this time counts as a failure.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(15);

    private readonly Action<string, string> _notify;
    private readonly Func<string, string?> _queryStatus;
    private readonly Func<string, (string? State, DateTime? ServerTime)> _readState;
    private readonly Action<string> _startService;
    private readonly string _storeRoot;
    /// <summary>
    /// Millisecond clock for the timeout and the backoff. Freshness uses DateTime.Now instead,
    /// since it is compared with the server's ServerTime.
    /// </summary>
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Per-base state keyed by data directory, ignoring case. Entries are created on the first poll
    /// of a base and are not removed here.
    /// </summary>
    private readonly Dictionary<string, BaseState> _states = new(StringComparer.OrdinalIgnoreCase);

    public StandbyWatcher(
        Action<string, string> notify,
        Func<string, string?>? queryStatus = null,
        Func<string, (string? State, DateTime? ServerTime)>? readState = null,
        Action<string>? startService = null,
        string? storeRoot = null,
        Func<long>? nowMs = null)
    {
        _notify = notify;
        _queryStatus = queryStatus ?? ServiceControl.QueryStatus;
        _readState = readState ?? (dataDir =>
        {
            var status = BaseStatus.Read(dataDir);
            return (status.State, status.ServerTime);
        });
        _startService = startService ?? ServiceControl.Start;
        _storeRoot = storeRoot ?? Path.Combine(AppContext.BaseDirectory, "standby");
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    // После аварии менеджера в хранилище могли остаться спрятанные запросы:
    // их надо вернуть в обменник.
    public void RestoreLeftovers(IReadOnlyList<BaseEntry> entries)
    {
        // Only moves files back; the service status is not checked. A failure on one base is
        // logged and the other bases are still processed.
        foreach (var entry in entries)
        {
            if (entry.Standby is not { Enabled: true } || !ServiceControl.SupportsStandby(entry))
                continue;
            try
            {
                var returned = RestoreFiles(entry);
                if (returned > 0)
                    Log(entry, $"при старте менеджера возвращено в box запросов прошлого цикла: {returned}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log(entry, $"не удалось вернуть запросы прошлого цикла: {ex.Message}");
            }
        }
    }

    public void Poll(IReadOnlyList<BaseEntry> entries)
    {
        // Each base is handled on its own: file errors are logged, any other exception goes to the
        // error reporter, and the loop continues.
        foreach (var entry in entries)
        {
            if (entry.Standby is not { Enabled: true } || !ServiceControl.SupportsStandby(entry))
                continue;
            try
            {
                PollBase(entry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log(entry, "сбой сторожа: " + ex.Message);
            }
            catch (Exception ex)
            {
                Program.Errors.Report(ex, $"сторож гибернации, база «{entry.Name}»");
            }
        }
    }

    private void PollBase(BaseEntry entry)
    {
        var state = _states.TryGetValue(entry.DataDir, out var known) ? known : _states[entry.DataDir] = new BaseState();

        // Фоновый запуск закончился: ошибку запуска сообщаем один раз.
        if (state.StartTask is { IsCompleted: true } finished)
        {
            state.StartError = finished.Exception?.GetBaseException();
            state.StartTask = null;
            if (state.StartError is not null)
                Fail(entry, state, "служба не запустилась: " + state.StartError.Message);
        }

        // Поднятие не должно длиться бесконечно: 15 минут без подтверждения — отказ.
        if (state.Starting && _nowMs() - state.StartingSinceMs > (long)StartTimeout.TotalMilliseconds)
        {
            Fail(entry, state, $"сервер не поднялся за {StartTimeout.TotalMinutes:0} мин");
        }

        var status = _queryStatus(entry.ServiceName);
        if (status is null)
            return;

        // Files go back only after FreshServing confirms the server; until then they stay hidden
        // and the check repeats on each poll. Hidden files are also returned when the service was
        // started by something other than the watcher.
        if (status == "работает")
        {
            // Подъём подтверждён, только если сервер опубликовал свежий ServerTime.
            if (state.Starting || HasHidden(entry))
            {
                if (FreshServing(entry, state))
                {
                    var startedByWatcher = state.Starting;
                    state.Starting = false;
                    var returned = RestoreFiles(entry);
                    Log(entry, startedByWatcher
                        ? $"сервер поднялся (state=serving) — запросы возвращены в box: {returned}"
                        : $"служба запущена не сторожем (state=serving) — запросы возвращены в box: {returned}");
                }
            }
            // Решение по отказу проверяется заново при каждом новом простое сервера.
            state.RefusedWakeNotified = false;
            return;
        }

        // Время последнего наблюдения службы не запущенной отделяет свежий экземпляр от старого.
        state.LastNotRunningAt = DateTime.Now;

        if (status == "запускается")
        {
            // While the service is starting, requests are hidden but no start is launched.
            HideRequests(entry);
            return;
        }

        if (status != "остановлен")
            return;

        int hidden = HideRequests(entry);
        if (hidden > 0 && !state.Starting)
            Log(entry, $"запросы спрятаны от стартовой очистки box: {hidden}");

        // A start needs hidden requests, no start in progress and the backoff over. BackoffUntilMs
        // begins at long.MinValue, so the first attempt is never delayed.
        if (!HasHidden(entry) || state.Starting || _nowMs() < state.BackoffUntilMs)
            return;

        var (serverState, _) = _readState(entry.DataDir);
        // Only a base that went to standby on its own is woken. In any other state the requests
        // stay hidden, and the log line and notice are given once until the service is seen
        // running again.
        if (serverState != "standby")
        {
            if (!state.RefusedWakeNotified)
            {
                state.RefusedWakeNotified = true;
                var because = serverState switch
                {
                    "down" => "сервер остановлен администратором",
                    null => "сервер ещё не запускался",
                    _ => "сервер упал",
                };
                Log(entry, $"пришёл запрос, но база не спит штатно ({because}, state={serverState ?? "нет"}) — " +
                           "сервер не запускается автоматически; запросы сохранены до ручного запуска");
                _notify(
                    "ФБП:Сервер — ожидание старта",
                    $"База «{entry.Name}»: пришёл запрос, но {because}. Сервер не запущен автоматически — " +
                    "разберитесь и запустите его; запрос сохранён.");
            }
            return;
        }

        // Starting and its start time are set before the task runs. That way the next poll neither
        // launches a second start nor misses the timeout. The task's exception is read at the top
        // of a later poll.
        state.Starting = true;
        state.StartingSinceMs = _nowMs();
        state.StartError = null;
        Log(entry, "в каталог обмена поступил запрос — запуск службы");
        var serviceName = entry.ServiceName;
        var start = _startService;
        state.StartTask = Task.Run(() => start(serviceName));
    }

    // Свежесть: подъём подтверждает сервер с state=serving, чей ServerTime не
    // старше (с точностью до секунды) момента, когда служба была замечена не запущенной.
    private bool FreshServing(BaseEntry entry, BaseState state)
    {
        // Example: the service was last seen not running at 10:00:05.700, so the cutoff is
        // 10:00:05. A ServerTime of 10:00:05 confirms the start, and 10:00:04 does not. With no
        // recorded not-running time, nothing confirms.
        if (state.LastNotRunningAt is not { } since)
            return false;

        var (serverState, serverTime) = _readState(entry.DataDir);
        if (serverState != "serving" || serverTime is not { } time)
            return false;

        var cutoff = TruncateToSecond(since);
        return time >= cutoff;
    }

    private static DateTime TruncateToSecond(DateTime instant) =>
        instant.AddTicks(-(instant.Ticks % TimeSpan.TicksPerSecond));

    private sealed class BaseState
    {
        public bool Starting;
        public long StartingSinceMs;
        public Task? StartTask;
        public Exception? StartError;
        public long BackoffUntilMs = long.MinValue;
        public bool RefusedWakeNotified;
        public DateTime? LastNotRunningAt;
    }

    /// <summary>
    /// Any file at any depth under the store folder counts as hidden.
    /// </summary>
    private bool HasHidden(BaseEntry entry) =>
        Directory.Exists(StoreDir(entry)) && Directory.EnumerateFiles(StoreDir(entry), "*", SearchOption.AllDirectories).Any();

    // Запрос — файл с расширением .REQ или .IN; прочие файлы остаются в box.
    private int HideRequests(BaseEntry entry)
    {
        if (!Directory.Exists(entry.BoxDir))
            return 0;

        int count = 0;
        // The list is taken before any move so that the moves do not disturb the enumeration.
        // Subfolders of box are kept in the store, and a stored file with the same path is
        // replaced.
        foreach (var file in Directory.EnumerateFiles(entry.BoxDir, "*", SearchOption.AllDirectories).ToList())
        {
            var extension = Path.GetExtension(file);
            if (!extension.Equals(".REQ", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".IN", StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = Path.GetRelativePath(entry.BoxDir, file);
            var target = Path.Combine(StoreDir(entry), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                File.Move(file, target, overwrite: true);
                count++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Файл ещё используется: возьмём следующим опросом.
            }
        }

        return count;
    }

    /// <summary>
    /// Reverse of HideRequests. Files that cannot be moved stay stored and are logged, so the count
    /// can be lower than the number of files found.
    /// </summary>
    private int RestoreFiles(BaseEntry entry)
    {
        var store = StoreDir(entry);
        if (!Directory.Exists(store))
            return 0;

        int count = 0;
        foreach (var file in Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories).ToList())
        {
            var relative = Path.GetRelativePath(store, file);
            var target = Path.Combine(entry.BoxDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                File.Move(file, target, overwrite: true);
                count++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log(entry, $"запрос {relative} не возвращён в box: {ex.Message}");
            }
        }

        // Empty folders are removed longest path first, so each child goes before its parent,
        // while the store folder itself is kept. A Directory.Delete error is not caught here.
        foreach (var dir in Directory.EnumerateDirectories(store, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length).ToList())
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }

        return count;
    }

    private string StoreDir(BaseEntry entry) => Path.Combine(_storeRoot, entry.ServiceName);

    // Отказ поднятия: запросы возвращаются в box, повторная попытка откладывается.
    private void Fail(BaseEntry entry, BaseState state, string message)
    {
        state.Starting = false;
        // Starting is cleared and the deadline is set so that a poll after the backoff can try
        // again.
        state.BackoffUntilMs = _nowMs() + (long)BackoffAfterFailure.TotalMilliseconds;
        int returned = 0;
        try
        {
            returned = RestoreFiles(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log(entry, $"не удалось вернуть запросы в box: {ex.Message}");
        }

        Log(entry, $"{message}; запросы возвращены в box: {returned}; повтор не раньше {DateTime.Now + BackoffAfterFailure:HH:mm:ss}");
        _notify("ФБП:Сервер — ожидание старта", $"База «{entry.Name}»: {message}");
    }

    private static void Log(BaseEntry entry, string message) => ManagerLog.Write($"[{entry.Name}] {message}");
}
