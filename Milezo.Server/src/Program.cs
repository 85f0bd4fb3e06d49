/*
 * Reads the data and exchange directories and options from the command line and turns them into a
 * ServerOptions record. It then takes the data-directory lock, sends both console streams through
 * TeeLog into a daily log, and checks the license. Last, it runs MilezoWorker as the single hosted
 * service and returns its ExitCode. TeeLog copies each write to the console and to the shared log
 * file, stamping each file line with the time and writing file line ends as CRLF.
 */
using Milezo.Core;
using Milezo.Core.Diag;
using Milezo.Core.Journal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Milezo.Server;

/// <summary>
/// Серверный процесс. Аргументы: каталог базы и каталог обмена, далее опции.
/// На старте берёт блокировку каталога базы, дублирует вывод консоли в суточный журнал,
/// проверяет лицензию и запускает <see cref="MilezoWorker"/> под хостом (в том числе как службу Windows).
/// </summary>
internal sealed class Program
{
    /// <summary>
    /// Exit codes: 1 for usage errors, bad option values, a missing data directory or an exchange
    /// directory that cannot be created; 3 when the lock is held; 4 when the license refuses.
    /// Otherwise the worker's ExitCode is returned.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
            return Usage();

        // Only trailing double quotes are cut, so an argument `D:\base"` becomes `D:\base`.
        var dataDir = args[0].TrimEnd('"');
        var boxDir = args[1].TrimEnd('"');
        // hdBios 0 means "not given"; the MILEZO_HDBIOS fallback below relies on that.
        long hdBios = 0; string? serverName = null; var once = false; string? logPath = null;
        var clock = ServerClock.System;
        bool[]? factMonths = null;
        double demoMinutes = 30.0;
        TimeSpan? loopFreeze = null;
        TimeSpan? memTrimAfter = null;
        double? idleExitMinutes = null;
        var noBaseImage = false;
        // Options start after the two positional arguments. An option that takes a value but comes
        // last jumps to default, so a trailing "--log" is reported as an unknown argument and the
        // usage text is printed.
        for (var i = 2; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--hdbios":
                    if (i + 1 >= args.Length) goto default;
                    if (!long.TryParse(args[++i], out hdBios))
                    {
                        Console.Error.WriteLine($"Неправильное значение --hdbios: {args[i]}");
                        return 1;
                    }
                    break;
                case "--servername":
                    if (i + 1 >= args.Length) goto default;
                    serverName = args[++i];
                    break;
                // Parsing is exact, so "2024-1-5" is rejected.
                case "--date":
                    if (i + 1 >= args.Length) goto default;
                    if (!DateOnly.TryParseExact(args[++i], "yyyy-MM-dd", out var fixedDate))
                    {
                        Console.Error.WriteLine($"Неправильное значение --date: {args[i]} (нужно YYYY-MM-DD)");
                        return 1;
                    }
                    clock = ServerClock.Fixed(fixedDate.Year, fixedDate.Month, fixedDate.Day);
                    break;
                // --date and --date-file both assign clock, so whichever comes later on the
                // command line wins.
                case "--date-file":
                    if (i + 1 >= args.Length) goto default;
                    clock = ServerClock.FromFile(args[++i]);
                    break;
                case "--factmonths":
                    // The checks m1 >= 1, m2 <= 12 and m2 >= m1 together keep both months inside
                    // 1..12. For "--factmonths 3 5", elements 2, 3 and 4 become true. Without this
                    // option factMonths stays null.
                    if (i + 2 >= args.Length) goto default;
                    if (!int.TryParse(args[i + 1], out var m1) || !int.TryParse(args[i + 2], out var m2)
                        || m1 < 1 || m2 > 12 || m2 < m1)
                    {
                        Console.Error.WriteLine($"Неправильное значение --factmonths: {args[i + 1]} {args[i + 2]} " +
                            "(нужно m1 m2, 1..12, m2 >= m1)");
                        return 1;
                    }
                    // Skips both month values, which were read by offset rather than by ++i.
                    i += 2;
                    factMonths = new bool[12];
                    for (var m = m1; m <= m2; m++) factMonths[m - 1] = true;
                    break;
                case "--once":
                    once = true;
                    break;
                case "--demo-minutes":
                    if (i + 1 >= args.Length) goto default;
                    // InvariantCulture makes "0.5" parse the same under any system locale. Zero
                    // and negative values are rejected, and the default stays 30 minutes.
                    if (!double.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out demoMinutes)
                        || demoMinutes <= 0)
                    {
                        Console.Error.WriteLine($"Неправильное значение --demo-minutes: {args[i]}");
                        return 1;
                    }
                    break;
                case "--log":
                    if (i + 1 >= args.Length) goto default;
                    logPath = args[++i];
                    break;
                case "--loop-freeze":
                    if (i + 1 >= args.Length) goto default;
                    // The value is in seconds and may be fractional: "1.5" gives 1500 ms.
                    if (!double.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var freezeSeconds) || freezeSeconds <= 0)
                    { Console.Error.WriteLine($"Неправильное значение --loop-freeze: {args[i]}"); return 1; }
                    loopFreeze = TimeSpan.FromSeconds(freezeSeconds);
                    break;
                case "--mem-trim":
                    if (i + 1 >= args.Length) goto default;
                    if (!double.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var trimSeconds) || trimSeconds <= 0)
                    { Console.Error.WriteLine($"Неправильное значение --mem-trim: {args[i]}"); return 1; }
                    memTrimAfter = TimeSpan.FromSeconds(trimSeconds);
                    break;
                case "--idle-exit-min":
                    if (i + 1 >= args.Length) goto default;
                    if (!double.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var idleMinutes) || idleMinutes <= 0)
                    { Console.Error.WriteLine($"Неправильное значение --idle-exit-min: {args[i]}"); return 1; }
                    idleExitMinutes = idleMinutes;
                    break;
                case "--no-base-image":
                    noBaseImage = true;
                    break;
                default:
                    Console.Error.WriteLine($"Неизвестный аргумент: {args[i]}");
                    return Usage();
            }
        }
        // The environment variable is used only when --hdbios is absent or 0. An unparsable value
        // is ignored.
        if (hdBios == 0 && long.TryParse(Environment.GetEnvironmentVariable("MILEZO_HDBIOS"), out var envHdBios))
            hdBios = envHdBios;

        if (!Directory.Exists(dataDir))
        {
            Console.Error.WriteLine($"Каталог базы не найден: {dataDir}");
            return 1;
        }

        // The lock is disposed when the using block ends, so it is held for the whole host run,
        // including shutdown.
        if (!ServerLock.TryAcquire(dataDir, out var serverLock))
        {
            Console.Error.WriteLine(
                $"База {dataDir} уже обслуживается другим экземпляром сервера " +
                $"({ServerLock.FileName}).");
            return 3;
        }

        using (serverLock)
        {
            // Журнал ведётся всегда: без --log — в каталоге базы.
            string logDir, baseName;
            // With no --log, or when --log names an existing directory, the base name is
            // MilezoServer. Any other value is treated as a file path: "--log D:\logs\srv.txt"
            // gives directory D:\logs and base name srv.
            if (logPath is null || Directory.Exists(logPath))
            {
                logDir = logPath ?? dataDir;
                baseName = "MilezoServer";
            }
            else
            {
                var full = Path.GetFullPath(logPath);
                logDir = Path.GetDirectoryName(full) ?? dataDir;
                baseName = Path.GetFileNameWithoutExtension(full);
            }
            // The Console.Error.WriteLine delegate is bound to the error writer that is current
            // here, before SetError below replaces it. Its output therefore does not pass back
            // through TeeLog into this same log.
            var dailyLog = new DailyLogWriter(logDir, baseName, null, Console.Error.WriteLine, MilezoEncoding.Cp866);
            dailyLog.WriteLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} — сеанс сервера ===");
            // Both TeeLogs wrap the same dailyLog. Each keeps its own line-start state but locks
            // on that shared writer, so their file writes from one call do not interleave.
            Console.SetOut(new TeeLog(Console.Out, dailyLog));
            Console.SetError(new TeeLog(Console.Error, dailyLog));

            // Каталог обмена создаётся заранее.
            try { Directory.CreateDirectory(boxDir); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Не удалось создать каталог обмена: {boxDir} ({ex.Message})");
                return 1;
            }

            // The check comes after the log redirection, so its outcome and the machine code are
            // recorded in the daily log.
            var license = ServerLicense.Check(AppContext.BaseDirectory, null, null);
            if (license.Mode == LicenseMode.Refuse)
            {
                Console.Error.WriteLine($"Сервер не лицензирован для этого компьютера ({license.RefuseReason}). " +
                                        $"Код компьютера: {ServerLicense.MachineCode() ?? "не определён"}");
                return 4;
            }
            if (license.Mode == LicenseMode.Demo)
                Console.WriteLine(
                    $"Ознакомительный режим: сервер будет остановлен через {demoMinutes:0.##} минут. " +
                    $"Для полноценной работы запросите лицензию у поставщика, код компьютера: " +
                    $"{ServerLicense.MachineCode() ?? "не определён"}");
            else
                Console.WriteLine($"Лицензия: {license.Client}");

            // DemoLimit and RunMs are derived inside the record from license and demoMinutes.
            var options = new ServerOptions(dataDir, boxDir, hdBios, serverName, clock, factMonths,
                once, logPath, license, demoMinutes)
                { LoopFreeze = loopFreeze, MemTrimAfter = memTrimAfter, IdleExitMinutes = idleExitMinutes,
                  NoBaseImage = noBaseImage };

            var builder = Host.CreateApplicationBuilder();
            builder.Logging.ClearProviders();

            // Поддержка запуска как службы Windows; код завершения записывает MilezoWorker.
            builder.Services.AddWindowsService(o => o.ServiceName = "MilezoServer");
            // The host waits up to 60 s for ExecuteAsync to finish after stopping is signalled.
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(60));
            // Один экземпляр MilezoWorker: hosted-сервис отдаёт тот же синглтон, чей ExitCode читается после RunAsync.
            builder.Services.AddSingleton<MilezoWorker>(s =>
                new MilezoWorker(options, s.GetRequiredService<IHostApplicationLifetime>()));
            // The factory returns the registered singleton. The instance that runs is then the one
            // whose ExitCode is read after RunAsync.
            builder.Services.AddHostedService<MilezoWorker>(s => s.GetRequiredService<MilezoWorker>());

            var host = builder.Build();
            try
            {
                // Resolved before RunAsync so the code can read ExitCode once the host returns.
                var worker = host.Services.GetRequiredService<MilezoWorker>();
                // Returns once StopApplication is called, either from the worker's finally or by
                // an external stop such as a service stop.
                await host.RunAsync();
                return worker.ExitCode;
            }
            finally { host.Dispose(); }
        }
    }

    /// <summary>
    /// Returns 1, the same code as an invalid option value.
    /// </summary>
    private static int Usage()
    {
        Console.Error.WriteLine(
            "Использование: Milezo.Server <datadir> <boxdir> [--hdbios N] [--servername S] [--date YYYY-MM-DD] " +
            "[--factmonths m1 m2] [--once] [--log <каталог|файл>] [--idle-exit-min N]");
        return 1;
    }
}

/// <summary>
/// Двойник вывода консоли: пишет и в консоль, и в файл с префиксом «ГГГГ-ММ-ДД ЧЧ:мм:сс ».
/// Префикс ставится в начале каждой строки, записанной в файл; запись в файл идёт под lock(_file),
/// так что Console.Out и Console.Error могут делить один файл журнала.
/// </summary>
internal sealed class TeeLog : TextWriter
{
    /// <summary>Маркер первым символом строки: сам маркер отбрасывается, а строка пишется в файл без префикса.</summary>
    internal const char NoPrefixMarker = '\u0001';

    /// <summary>
    /// Receives text unchanged, without timestamps or marker handling.
    /// </summary>
    private readonly TextWriter _console;
    private readonly TextWriter _file;
    /// <summary>
    /// Starts true so the very first file character gets a timestamp. Stripping the marker also
    /// clears it, which suppresses the prefix for that line.
    /// </summary>
    private bool _lineStart = true;
    private char _lastFileChar;   // последний записанный в файл символ — чтобы отдельный '\n' получил '\r'.

    public TeeLog(TextWriter console, TextWriter file) { _console = console; _file = file; }

    /// <summary>
    /// Reports the console's encoding, not the log file's.
    /// </summary>
    public override System.Text.Encoding Encoding => _console.Encoding;

    public override void Write(char value)
    {
        // The marker counts only as the first character of a line. It is dropped from both console
        // and file.
        if (_lineStart && value == NoPrefixMarker) { _lineStart = false; return; } // маркер отброшен
        _console.Write(value);
        lock (_file) WriteFile(value);
    }

    public override void Write(string? value)
    {
        if (value is null) return;
        // If the string was only the marker, nothing is written but _lineStart stays false, so the
        // next write continues that line without a timestamp.
        if (_lineStart && value.Length > 0 && value[0] == NoPrefixMarker)
        {
            value = value[1..];                                              // маркер отброшен
            _lineStart = false;
            if (value.Length == 0) return;
        }
        _console.Write(value);
        lock (_file) foreach (var c in value) WriteFile(c);
    }

    public override void WriteLine(string? value)
    {
        if (_lineStart && value is { Length: > 0 } && value[0] == NoPrefixMarker)
        { value = value[1..]; _lineStart = false; }
        _console.WriteLine(value);
        lock (_file)
        {
            if (value is not null) foreach (var c in value) WriteFile(c);
            WriteFile('\n');
        }
    }

    /// <summary>
    /// The timestamp is written lazily, at the first character after a '\n'. The time recorded is
    /// when a line's text arrives, not when the previous line ended.
    /// </summary>
    private void WriteFile(char c)
    {
        if (_lineStart)
        {
            _file.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss "));
            _lineStart = false;
        }
        // A lone "\n" becomes "\r\n". For "\r\n" the '\r' is written first, and the '\n' then sees
        // _lastFileChar == '\r' and is not doubled.
        if (c == '\n' && _lastFileChar != '\r') _file.Write('\r');   // CRLF
        _file.Write(c);
        _lastFileChar = c;
        if (c == '\n') _lineStart = true;        // следующий символ — начало строки, префикс
    }

    /// <summary>
    /// Flushes both targets, so buffered log text reaches the file on an explicit flush.
    /// </summary>
    public override void Flush() { _console.Flush(); _file.Flush(); }
}
