using System.Text;

namespace Milezo.Core.Diag;

/// <summary>Ежедневный журнал: файлы &lt;prefix&gt;-&lt;YYYY-MM-DD&gt;.log,
/// смена файла в полночь, каждая запись сразу сбрасывается в файл.</summary>
public sealed class DailyLogWriter : TextWriter
{
    private readonly string _directory;
    private readonly string _prefix;
    private readonly Func<DateOnly> _today;
    private readonly Action<string>? _fallback;
    private readonly Func<string, Stream> _openFile;
    private readonly Encoding _encoding;
    private readonly object _gate = new object();
    private StreamWriter? _writer;
    private DateOnly _currentDate;
    private bool _lineStart = true;
    private bool _failureReported;

    public DailyLogWriter(string directory, string prefix, Func<DateOnly>? today = null,
        Action<string>? fallback = null, Encoding? encoding = null)
        : this(directory, prefix, today, fallback, path =>
            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), encoding)
    {
    }

    // Тестовый шов: открытие файла журнала подменяется (включая бросающую реализацию для
    // проверки отказа FileShare.Read), так сбои вызываются без настройки ACL.
    internal DailyLogWriter(string directory, string prefix, Func<DateOnly>? today,
        Action<string>? fallback, Func<string, Stream> openFile, Encoding? encoding = null)
    {
        _directory = directory;
        _prefix = prefix;
        // Dates use local time, so the file switches over at local midnight.
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _fallback = fallback;
        _openFile = openFile;
        // UTF-8 без BOM независимо от кодовой страницы процесса (FIBER20 — 866/1251),
        // UTF-8-поведение .NET на Windows дало бы UTF-8 с BOM => кракозябры.
        _encoding = encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    }

    /// <summary>Путь текущего дневного файла (для отладки и тестов).</summary>
    public string CurrentFilePath =>
        Path.Combine(_directory, $"{_prefix}-{_currentDate:yyyy-MM-dd}.log");

    public override Encoding Encoding => _encoding;

    private void EnsureWriter()
    {
        DateOnly today = _today();
        // The writer is reopened only when the date has changed or the previous open failed.
        if (_writer is not null && today == _currentDate) return;
        if (_writer is not null)
        {
            try { _writer.Dispose(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { ReportFailure(ex); }
            _writer = null;
        }
        // The date is updated even if the open fails, so CurrentFilePath always names the file for
        // the new day.
        _currentDate = today;
        try
        {
            // Файл дня открывается на дозапись; AutoFlush сбрасывает каждую запись в файл.
            _writer = new StreamWriter(_openFile(CurrentFilePath),
                _encoding, bufferSize: -1) { AutoFlush = true };
            // A successful reopen re-arms failure reporting, so the next outage is reported once
            // again.
            _failureReported = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportFailure(ex);
        }
    }

    // Отказ журнала (файл не открылся — FileShare.Read занят; запись прервана, напр. гонка
    // ротации/диск) сообщается один раз в резервный канал ошибок (fallback).
    private void ReportFailure(Exception ex)
    {
        // Only the first failure of each outage is reported, so a dead disk doesn't flood the
        // fallback channel.
        if (_failureReported) return;
        _failureReported = true;
        try { _fallback?.Invoke($"Журнал недоступен ({CurrentFilePath}): {ex.Message} — работа без файла журнала."); }
        catch { } // канал ошибок сам в сбое: колбэк никогда не валит журнал.
    }

    private void DropWriter(Exception ex)
    {
        if (_writer is not null)
        {
            try { _writer.Dispose(); } catch { }
            _writer = null;
        }
        ReportFailure(ex);
    }

    public override void Write(char value)
    {
        // Every write path takes _gate, so lines from different threads don't interleave partway
        // through a character sequence.
        lock (_gate) WriteCore(value);
    }

    public override void Write(char[] buffer, int index, int count)
    {
        lock (_gate)
            for (int i = 0; i < count; i++) WriteCore(buffer[index + i]);
    }

    public override void WriteLine(string? value)
    {
        // The base WriteLine calls Write, which takes _gate again; this is safe because Monitor
        // locks are re-entrant.
        lock (_gate) base.WriteLine(value);
    }

    private void WriteCore(char value)
    {
        // Проверка даты на границе строки, не на каждом символе: строка целиком в старом
        // или целиком в новом файле.
        // Файл открывается заново и после отказа записи или открытия (_writer == null).
        if (_writer is null || _lineStart) EnsureWriter();
        try { _writer?.Write(value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { DropWriter(ex); }
        // The day is checked only at line starts, so a line is never split across two days' files.
        _lineStart = value == '\n';
    }

    public override void Write(string? value)
    {
        if (value is null) return;
        lock (_gate)
        {
            // Строка целиком в одном файле; но если writer==null (сбой записи или открытия),
            // файл открывается заново, и продолжение строки достается файлу текущего дня.
            if (_writer is null || _lineStart) EnsureWriter();
            try { _writer?.Write(value); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { DropWriter(ex); }
            // A string that ends without '\n' keeps the next write in the same file, even if
            // midnight passes.
            _lineStart = value.EndsWith('\n');
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            try { _writer?.Flush(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { DropWriter(ex); }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                try { _writer?.Dispose(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { ReportFailure(ex); }
                _writer = null;
            }
        }
        base.Dispose(disposing);
    }
}
