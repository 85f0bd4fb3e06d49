using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Milezo.Core.Box;
using Milezo.Core.Diag;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Milezo.Shared;

namespace Milezo.Server;

/// <summary>
/// Starts the bookkeeping server, serves named pipes, keeps the status file current for health
/// checks, and trims memory once.
/// </summary>
internal static class ServerEngine
{
    /// <summary>
    /// Called once, from the mem-trim step in the status callback.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);  // убрать страницы процесса из рабочего набора
    // Раз в этот интервал сервер рапортует о состоянии в файл статуса (`StatusFile` в Core),
    // формат — одна строка «ключ=значение» на строку.
    private const long StatusPeriodMs = 10_000;
    // Во время перестроения итогов статус пишется чаще (2 раза/с), чтобы "-probe" следил за прогрессом
    // длительной операции
    private const long RebuildStatusPeriodMs = 500;

    // первые ~8 с после запроса статус пишется чаще
    private const long ActivityStatusPeriodMs = 700;
    /// <summary>
    /// If the last request is less than 8000 ms old, the status period drops from 10000 to 700 ms.
    /// </summary>
    private const long ActivityWindowMs = 8000;

    /// <summary>
    /// Serves until the stop token, W DOWN, --once, the idle limit or the demo limit and returns the
    /// exit code. Opt.RunMs &lt;= 0 means the loop runs with no time limit.
    /// </summary>
    public static int Run(ServerOptions opt, CancellationToken token)
    {
        string state = "loading";
        DateTime startMoment = DateTime.Now;
        var uptimeWatch = Stopwatch.StartNew();
        RightsTable? rights = null;
        AccountTree? accounts = null;
        SimpleDirectives? directives = null;
        CasTree? casTree = null;
        // Хартбит сервера: тик движется только в рабочем цикле; -probe по застою тика определяет зависание сервера
        long loopTick = 0; int pendingRequests = 0;
        var statusPath = StatusFile.PathFor(opt.DataDir);
        var statusLock = new object();
        // момент последнего запроса — только в памяти, в файл статуса не пишется
        var lastRequestUtc = DateTime.UtcNow;
        bool timerStopped = false;
        TimeSpan? loopFreeze = opt.LoopFreeze;  // тестовый хук: однократная пауза рабочего цикла
        TimeSpan? memTrimAfter = opt.MemTrimAfter;
        Timer? statusTimer = null;
        BoxProcessor? processor = null;
        // Runs on the timer thread under the status lock, and once on the main thread. IO and
        // access errors are swallowed, so a locked status file never stops the timer.
        void WriteStatus(SimpleDirectives? d, RightsTable? r, AccountTree? a, CasTree? c)
        {
            var st = new Dictionary<string, string>();
            st["server_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            st["state"] = state;
            st["start_time"] = startMoment.ToString("yyyy-MM-dd HH:mm:ss");
            st["uptime_sec"] = ((long)uptimeWatch.Elapsed.TotalSeconds).ToString();
            st["memory_mb"] = (Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)).ToString();
            st["datadir"] = opt.DataDir;
            st["boxdir"] = opt.BoxDir;
            st["loop_tick"] = Interlocked.Read(ref loopTick).ToString();
            st["pending_requests"] = pendingRequests.ToString();
            st["license"] = opt.License.Mode == LicenseMode.Full ? "full" : "demo";
            st["version"] = "\"Финансы без проблем\" Cs V01.03 Иван Сидоров";
            if (opt.DemoLimit is { } lim)
            {
                // For example, a 1800 s limit at 1790 s uptime gives 10. After the limit it stays
                // at 0.
                long left = (long)(lim - uptimeWatch.Elapsed).TotalSeconds;
                st["demo_left_sec"] = Math.Max(0, left).ToString();
            }
            if (d != null && d.RebuildActive)
            {
                st["rebuilding"] = "1";
                st["rebuild_month"] = d.RebuildMonth.ToString();
                st["rebuild_pct"] = d.RebuildPercent.ToString();
            }
            if (d != null && d.RebuildPhase == 1) st["rebuild_phase"] = "prepare";
            if (d != null && d.LastRebuildTime != null)
            {
                st["last_rebuild_time"] = d.LastRebuildTime.Value.ToString("yyyy-MM-dd HH:mm:ss");
                st["last_rebuild_start_month"] = d.LastRebuildStartMonth.ToString();
                st["last_rebuild_ms"] = d.LastRebuildMs.ToString();
            }
            // The dirty-balance flag is hidden while any rebuild phase is nonzero.
            if (d != null && d.BalanceDirty && d.RebuildPhase == 0) st["balance_dirty"] = "1";
            if (d != null && r != null)
            {
                long reqTotal = 0;
                // Statistics is indexed by user index, so it needs at least r.Users.Count entries.
                for (int k = 0; k < r.Users.Count; k++) reqTotal += d.Statistics[k].TotalCount;
                st["requests_total"] = reqTotal.ToString();
                st["users"] = r.Users.Count.ToString();
            }
            if (a != null) st["accounts"] = a.Count.ToString();
            if (c != null) st["cas_records"] = c.RecordCount.ToString();
            if (d != null)
            {
                st["label"] = d.ServerLabel;
                st["ops"] = string.Join(',', d.GetMonthOpsCounts());
                st["facts_flags"] = string.Concat(d.GetStoreFactsFlags().Select(f => f ? '1' : '0'));
                if (d.SavingAccounts) st["saving"] = "1";    // индикация «сохранение данных» по флагу движка
                if (d.NeedSaveAcnt) st["acnt_dirty"] = "1";  // отложенное сохранение ACNT.cfg
                // по каждому юзеру: счётчики запросов и свежие команды — суффикс «age_ms|команда»
                if (r != null)
                {
                    long now = d.Statistics.NowMs;
                    for (int k = 0; k < r.Users.Count; k++)
                    {
                        var us = d.Statistics[k];
                        st["uc" + k] = string.Join(',', us.Count);
                        // Each user has 7 last-command slots. A negative LastMs marks an empty
                        // slot. With now=10000 and ms=7500, slot 3 of user 0 gives
                        // "la0.3=2500|cmd".
                        for (int o = 0; o < ServerStatistics.CategoryCount; o++)
                        {
                            long ms = us.LastMs[o];
                            if (ms < 0) continue;
                            long age = now - ms;
                            if (age > 4000) continue;   // шлём только свежее
                            // CR and LF are replaced because the status format is one key=value
                            // per line.
                            string line = us.LastCommand[o].Replace('\r', ' ').Replace('\n', ' ');
                            st[$"la{k}.{o}"] = $"{age}|{line}";
                        }
                    }
                }
            }
            try { StatusFile.Write(statusPath, st); } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        }
        SimpleDirectives CreateDirectives(RightsTable r, AccountTree a, CasTree c) =>
            new SimpleDirectives(opt.DataDir, r, opt.HdBios, opt.ServerName, a.Count,
                compressionMode: true, newIndexMode: false, dualMode: false, opt.Clock, c,
                storeFactsFlags: opt.StoreFactsFlags, accounts: a) { BoxDirPath = opt.BoxDir };
        BoxProcessor CreateProcessor(RightsTable r, SimpleDirectives d)
        {
            var box = new BoxProcessor(r, d);
            box.RequestLog = (user, command, ms, error, received, opCode) =>
            {
                lastRequestUtc = DateTime.UtcNow;   // момент последнего запроса — только в памяти, НЕ в файл
                // console: метка времени запроса (момент получения), код пользователя, длительность, команда, ошибка и код операции если есть
                string head = $"{received:HH:mm:ss} {user} | {ms,7} | {command}";
                Console.WriteLine(TeeLog.NoPrefixMarker + head + (error == null ? "" : " | " + error) + (opCode == null ? "" : " | " + opCode));
            };
            box.TransportLog = msg => { Console.WriteLine(msg); };
            // учёт запросов в очереди — для pending_requests в статусе
            box.PendingCountChanged = n =>
            {
                pendingRequests = n;
                // тестовая пауза: вешаем обработчик, пока запросы ещё в ожидании
                if (n > 0 && loopFreeze != null)
                {
                    // The hook is cleared before sleeping, so it fires only once.
                    var freeze = loopFreeze.Value; loopFreeze = null;   // один раз
                    Console.WriteLine($"Тестовая пауза рабочего цикла {freeze.TotalSeconds:0.##} с (запросов ждёт: {n}) — имитация зависания.");
                    Thread.Sleep(freeze);
                }
            };
            return box;
        }
        // The timer is one-shot and re-armed at the end of each call, so callbacks never overlap.
        TimerCallback statusCallback = _ =>
        {
            lock (statusLock)
            {
                // Checked under the lock, so no write happens after the stop sequence sets the
                // flag.
                if (timerStopped) return;
                try { WriteStatus(directives, rights, accounts, casTree); }
                catch { }
                // mem-trim: один раз после заданной задержки от старта
                if (memTrimAfter != null && state == "serving" && uptimeWatch.Elapsed >= memTrimAfter.Value)
                {
                    memTrimAfter = null;
                    try
                    {
                        var p = Process.GetCurrentProcess();
                        long ws = p.WorkingSet64, priv = p.PrivateMemorySize64;
                        // A compacting collection runs first, so freed heap pages can then be
                        // dropped from the working set.
                        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                        EmptyWorkingSet(p.Handle);
                        // Process memory values are cached until Refresh, so without it the
                        // "after" figures would repeat the "before" ones.
                        p.Refresh();
                        Console.WriteLine($"mem-trim: WorkingSet {ws / (1024 * 1024)} → {p.WorkingSet64 / (1024 * 1024)} МБ, " +
                            $"PrivateBytes {priv / (1024 * 1024)} → {p.PrivateMemorySize64 / (1024 * 1024)} МБ");
                    }
                    catch (Exception e) { Console.WriteLine("mem-trim: сбой (" + e.Message + ")"); }
                }
            }
            // при перестроении запись ~2×/с, после недавнего запроса — чаще обычного
            try
            {
                long period = StatusPeriodMs;
                // The period is 500 ms during a rebuild, 700 ms after recent activity, and 10000
                // ms otherwise.
                if (directives.RebuildActive || directives.RebuildPhase != 0) period = RebuildStatusPeriodMs;
                else { long la = directives.Statistics.LastActivityMs;
                       if (la >= 0 && directives.Statistics.NowMs - la < ActivityWindowMs) period = ActivityStatusPeriodMs; }
                // Disposal during stop raises ObjectDisposedException here, which ends the
                // rescheduling.
                statusTimer?.Change(period, Timeout.Infinite);
            }
            catch (ObjectDisposedException) { }   // таймер уже закрыт: не обновляется
        };

        state = "loading";
        startMoment = DateTime.Now;
        uptimeWatch = Stopwatch.StartNew();
        // Запись статуса с главного потока — под тем же замком, что и запись по таймеру.
        void SetState(string s) { lock (statusLock) { state = s; WriteStatus(directives, rights, accounts, casTree); } }
        SetState("loading");
        // Automatic timer commands and ProcessTimers run only with a full license.
        bool timersAllowed = opt.License.Mode == LicenseMode.Full;
        // Каналы открываются один раз и закрываются при остановке (отмена ожидания подключения).
        var pipesStop = new CancellationTokenSource();
        bool pipesOpen = false;
        bool standby = false;
        try
        {
        // W OFF: база перечитывается заново, каналы и статус остаются прежними.
        while (true)
        {
        TxaDirectories.Ensure(opt.DataDir, Console.WriteLine);
        rights = RightsTable.Load(Path.Combine(opt.DataDir, "_RIGHTS_.MILEZO"), ServerDateContext.Detect(opt.DataDir, opt.Clock).TrueMonth);
        accounts = AccountTreeLoader.Load(Path.Combine(opt.DataDir, "ACNT.A3P"));
        casTree = CasTreeLoader.Load(Path.Combine(opt.DataDir, "CAS.RUL"));
        directives = CreateDirectives(rights, accounts, casTree);
        // Клиенты каналов получают новый обработчик только после загрузки (до того — прежний, в ожидании W ON).
        var next = CreateProcessor(rights, directives);
        if (timersAllowed) directives.StartAutomaticTimerCommands(opt.BoxDir);
        // периодическая запись файла статуса
        statusTimer ??= new Timer(statusCallback, null, 200, Timeout.Infinite);

        // Образ базы: без --no-base-image читается на старте (и пишется при остановке); негодный образ удаляется.
        string imageInfo = "";
        if (!opt.NoBaseImage && directives.TryRestoreBaseImage(out imageInfo))
            Console.WriteLine("Образ базы прочитан: " + imageInfo);
        else
        {
            if (!opt.NoBaseImage && File.Exists(Path.Combine(opt.DataDir, "_BASEIMG_.MILEZO")))
                Console.WriteLine("Образ базы не использован" + (imageInfo.Length > 0 ? ": " + imageInfo : "") + directives.DiscardBaseImage());
            else if (imageInfo.Length > 0)
                Console.WriteLine("Образ базы не использован: " + imageInfo);
            directives.RebuildBalance();
        }
        directives.BuildFormBodyAtStartup();

        // Break requests are processed before serving starts and again while stopping; --once
        // answers the requests already in the box, so it skips both.
        if (processor != null) next.ContinueBox(processor);
        else if (!opt.Once) next.ProcessBreakRequests(opt.BoxDir);
        processor = next;

        SetState("serving"); // сразу «сервер работает» — -probe не ждёт первого хартбита (10 с)
        lastRequestUtc = DateTime.UtcNow;
        if (!pipesOpen)
        {
        pipesOpen = true;
        Console.WriteLine($"Жёсткий диск: {opt.HdBios}");
        Console.WriteLine($"Сервер работает: основной канал {ServerOptions.ServiceChannel} (истинный BOX.DAT); обменный канал {ServerOptions.ServiceChannel}. Остановка — -end.");
        if (opt.HostMode)
            Console.WriteLine("Режим диагностики: сервер исполняется в этом процессе.");
        if (ServerOptions.FullLogMode)
            Console.WriteLine($"Режим полного лога {ServerOptions.FullLogName}: до {ServerOptions.FullLogLimitMb} МБ — в статусе 'log_full' и в журнале/консоли.");
        if (opt.TestMode)
        {
            // Users start at index 1. Index 0 gets no categories and no channel of its own.
            for (int u = 1; u < rights.Users.Count; u++) accounts.AddCategories(rights.Users[u].RId);
            ServerOptions.TripMemoryCeiling();
        }

        // Each pipe instance handles one client; once it is connected, a new instance of the same
        // channel waits for the next client. Exceptions from ProcessClient are swallowed so
        // that Disconnect and Dispose always run. The processor is read at connection time, so a
        // reloaded base (W OFF) serves the pipes too.
        void Serve(string name, Func<NamedPipeServerStream> open)
        {
            var chan = open();
            chan.WaitForConnectionAsync(pipesStop.Token).ContinueWith(_ =>
            {
                if (chan.IsConnected)
                {
                    try { if (!pipesStop.IsCancellationRequested) Serve(name, open); }
                    catch (Exception e) { Console.WriteLine("Канал не открыт заново: " + e.Message); }
                    try { processor!.ProcessClient(chan, name); } catch { }
                }
                try { chan.Disconnect(); } catch { }
                try { chan.Dispose(); } catch { }
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, System.Threading.Tasks.TaskScheduler.Default);
        }

        Serve(ServerOptions.ServiceChannel, () => new NamedPipeServerStream(ServerOptions.ServiceChannel,
            PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            PipeBuffers.BoxBytes, PipeBuffers.BoxBytes));
        // один канал на юзера
        for (int k = 1; k < rights.Users.Count; k++)
        { int user = k;
          Serve(ServerOptions.UserChannel(user), () => new NamedPipeServerStream(ServerOptions.UserChannel(user),
            PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            opt.ReceiveBuffer, opt.SendBuffer));
          Console.WriteLine($"Пользователь {rights.UserNames[(byte)k]}: канал {ServerOptions.UserChannel(k)}"); }
        }

        while (opt.RunMs <= 0 || uptimeWatch.ElapsedMilliseconds < opt.RunMs)
        {
            Interlocked.Increment(ref loopTick);
            if (token.IsCancellationRequested || directives.DownRequested || directives.RebootRequested) break;
            // Архивная пауза: сохранить то, что держим, и не обслуживать запросы, пока флаг действует.
            // Пауза держит замок запросов, так что и клиенты каналов ждут её конца.
            if (ArchivePause.IsRequested(opt.DataDir, DateTime.UtcNow, out _))
            {
                processor!.RunExclusive(() =>
                {
                directives.SaveAccountsIfNeeded();
                SetState(ArchivePause.StateName);
                Console.WriteLine($"Архивная пауза: запросы не обслуживаются, пока есть {ArchivePause.FileName}.");
                while (!token.IsCancellationRequested && ArchivePause.IsRequested(opt.DataDir, DateTime.UtcNow, out _))
                {
                    Interlocked.Increment(ref loopTick);
                    token.WaitHandle.WaitOne(500);
                }
                });
                Console.WriteLine("Архивная пауза снята.");
                SetState("serving");
                lastRequestUtc = DateTime.UtcNow;
                continue;
            }
            // --once: один проход по каталогу обмена.
            if (opt.Once) { processor.ProcessBox(opt.BoxDir); break; }
            // The 1 s timeout keeps the tick moving while idle, so a stalled tick in the status
            // file means the loop is stuck. Timers are processed only after a box was handled.
            int? done = processor!.ProcessNextBox(timeout: TimeSpan.FromMilliseconds(1000));
            if (done == null)
            {
                // без запросов: пересчёт итогов, затем проверка простоя (--idle-exit-min)
                processor.RunExclusive(directives.RebuildIfDirty);
                if (opt.IdleExitMinutes is { } idle && DateTime.UtcNow - lastRequestUtc >= TimeSpan.FromMinutes(idle))
                {
                    Console.WriteLine($"Нет запросов {idle:0.##} мин — сервер засыпает (standby).");
                    standby = true;
                    break;
                }
                continue;
            }
            if (timersAllowed) directives.ProcessTimers(false);
        }
        if (!directives.RebootRequested) break;
        // W OFF: сохранить план счетов и перечитать базу.
        Console.WriteLine("W OFF: перезагрузка базы.");
        processor.RunExclusive(directives.SaveAccountsIfNeeded);
        SetState("loading");
        }
        }
        catch
        {
            // Аварийный выход: несохранённый план счетов — в ACNT.EMG.
            directives?.TrySaveAccountsEmergency();
            throw;
        }
        if (opt.RunMs > 0 && uptimeWatch.ElapsedMilliseconds >= opt.RunMs)
            Console.WriteLine("Ознакомительный режим: время работы истекло, сервер остановлен.");
        // The flag is set under the lock before Dispose, so a callback in progress finishes its
        // write first.
        lock (statusLock) { timerStopped = true; }   // таймер статуса больше не обновляет статус-файл
        statusTimer?.Dispose();
        SetState("stopping");
        if (opt.Once) processor!.RunExclusive(directives.SaveAccountsIfNeeded);
        else processor!.ProcessBreakRequests(opt.BoxDir);
        if (!opt.NoBaseImage)
            processor.RunExclusive(() =>
        {
            directives.RebuildIfDirty();
            Console.WriteLine(directives.SaveBaseImage(out var savedInfo) ? "Образ базы записан: " + savedInfo : "Образ базы не записан.");
        });
        SetState(standby ? "standby" : "down");

        Console.WriteLine("Сервер панчу.");
        pipesStop.Cancel();
        return 0;
    }
}
