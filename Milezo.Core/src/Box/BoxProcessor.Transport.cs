using System.Diagnostics;

namespace Milezo.Core.Box;

/// <summary>
/// Транспорт запросов: файлы <c>*.IN</c> каталога box и клиенты именованных каналов. Запрос
/// проверяется по таблице прав и монополии канала, исполняется диспетчером, ответ пишется в CP866.
/// Запросы из файлов и из каналов исполняются диспетчером строго по одному.
/// </summary>
public sealed partial class BoxProcessor
{
    private object _gate = new();
    private string? _boxDir;

    /// <summary>
    /// Ждёт запросы каталога box не дольше <paramref name="timeout"/> и обрабатывает их;
    /// null — запросов не было. Каталог задаёт <see cref="ProcessBreakRequests"/>.
    /// </summary>
    public int? ProcessNextBox(TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        int? done = null;
        while (_boxDir != null)
        {
            try
            {
                int n = ProcessBox(_boxDir);
                if (n > 0)
                {
                    done = n;
                    break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogScanProblem($"Транспорт: обход box {_boxDir} не удался: {ex.Message}");
            }
            if (watch.Elapsed >= timeout) break;
            Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(50, Math.Max(1, (timeout - watch.Elapsed).TotalMilliseconds))));
        }
        // The chart of accounts is written once it has been idle long enough (or too long under load).
        if (_dispatcher is SimpleDirectives d)
            lock (_gate)
                if (d.AcntSaveDue(d.Statistics.NowMs, boxBusy: done != null)) d.SaveAccountsIfNeeded();
        return done;
    }

    /// <summary>
    /// Прерванные запросы: перед работой — стартовая очистка box от обменных файлов прошлого
    /// процесса; при остановке — ответ на ещё ждущие запросы, запись плана счетов и отчёт о
    /// неполученных ответах.
    /// </summary>
    public void ProcessBreakRequests(string boxDir)
    {
        if (_boxDir == null)
        {
            _boxDir = boxDir;
            Directory.CreateDirectory(boxDir);
            int deleted = BoxScanner.CleanExchangeFiles(boxDir, TransportLog);
            if (deleted > 0) TransportLog?.Invoke($"Транспорт: стартовая очистка box — удалено файлов: {deleted}");
            return;
        }
        try { ProcessBox(boxDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TransportLog?.Invoke($"Транспорт: обход box {boxDir} при остановке не удался: {ex.Message}");
        }
        if (_dispatcher is SimpleDirectives d)
            lock (_gate) d.SaveAccountsIfNeeded();
        int left = BoxScanner.ScanAnswers(boxDir).Count;
        if (left > 0) TransportLog?.Invoke($"Транспорт: при остановке в box остались неполученные ответы: {left}");
    }

    /// <summary>Действие под тем же замком, что и запросы файлов и каналов (пауза, пересборка, запись при W OFF).</summary>
    public void RunExclusive(Action action)
    {
        lock (_gate) action();
    }

    /// <summary>
    /// Один клиент именованного канала: запрос — то, что клиент передал одной записью (как содержимое
    /// файла <c>*.IN</c>: строка запроса, у G за ней тело формы), ответ в тот же поток.
    /// Канал клиента для монополии M ON — имя канала <paramref name="pipeName"/>: соединение на запрос новое.
    /// </summary>
    public void ProcessClient(Stream stream, string? pipeName = null)
    {
        DateTime received = DateTime.Now;
        // The client keeps the pipe open for the answer, so no end of stream marks the end of the
        // request: it is what one read returns.
        var buffer = new byte[64 * 1024];
        int count = stream.Read(buffer, 0, buffer.Length);
        if (count <= 0) return;
        var header = ParseRequest(new MemoryStream(buffer, 0, count));
        var watch = Stopwatch.StartNew();
        var result = Handle(header, "PIPE:" + (pipeName ?? stream.GetHashCode().ToString()), out string? error);
        WriteAnswer(stream, header, result);
        stream.Flush();
        Report(header, result, error, watch, received);
    }

    private bool ProcessFile(string file)
    {
        DateTime received = DateTime.Now;
        // The scanner matched the ".IN" suffix in any case; sd is the request path without it.
        string sd = file[..^3];
        byte[] content;
        try
        {
            content = File.ReadAllBytes(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still being written or locked by the client: the next pass takes it again.
            LogScanProblem($"Транспорт: не удалось прочитать {file}: {ex.Message}");
            return false;
        }

        var header = ParseRequest(new MemoryStream(content));
        var watch = Stopwatch.StartNew();
        var result = Handle(header, sd, out string? error);
        try
        {
            using var answer = new FileStream(sd + ".ANS", FileMode.Create, FileAccess.Write);
            WriteAnswer(answer, header, result);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Quarantine(file, sd, ex.Message);
            Report(header, result, error ?? TrimError(ex.Message), watch, received);
            return false;
        }

        // The request disappears only after its answer is complete, so a client waits for that.
        bool deleted = TryDelete(file, out string? deleteError);
        if (!deleted)
            TransportLog?.Invoke($"Транспорт: не удалось удалить запрос {file}: {deleteError}");
        Report(header, result, error, watch, received);
        return deleted;
    }

    private static RequestHeader ParseRequest(Stream input)
    {
        byte[] line = RequestLineReader.ReadLines(input).FirstOrDefault() ?? [];
        var header = RequestHeader.Parse(line);
        // G carries its form in the lines after the request line.
        if (header.Directive.Length > 0 && MilezoAscii.UpCase(header.Directive[0]) == 'G')
            header.FormBodyLines = RequestLineReader.ReadBodyLines(input);
        return header;
    }

    /// <summary>Проверка прав и монополии, затем исполнение директивы; E-04 при сбое исполнения.</summary>
    private DispatchResult Handle(RequestHeader header, string channel, out string? error)
    {
        error = null;
        lock (_gate)
        {
            try
            {
                if (_rights.Authenticate(header.User, header.Pswd) == 0)
                    return new DispatchResult { Lines = { AccessDeniedLine } };
                var context = _dispatcher as IBoxChannelContext;
                if (context?.MonoChannel is { } mono && mono != channel)
                    return new DispatchResult { Lines = { MonoChannelBusyLine } };
                if (context != null) context.CurrentBoxChannel = channel;
                return _dispatcher.Dispatch(header);
            }
            catch (Exception ex) when (!ServerFatal.IsFatal(ex))
            {
                error = TrimError(ex.GetType().Name + ": " + ex.Message);
                TransportLog?.Invoke($"Транспорт: внутренняя ошибка на запросе {header.User} «{header.Directive}»: {ex}");
                return new DispatchResult { Lines = { InternalErrorLine } };
            }
            catch (Exception) when (_dispatcher is SimpleDirectives d)
            {
                // A fatal error stops the server: unsaved account changes go to ACNT.EMG first.
                d.TrySaveAccountsEmergency();
                throw;
            }
        }
    }

    private static void WriteAnswer(Stream stream, RequestHeader header, DispatchResult result)
    {
        foreach (string line in result.Lines)
            WriteLine(stream, line);
        // The unfinished fragment goes last, without a line end of its own.
        if (result.TrailingFragment != null)
            WriteTextTranslated(stream, MilezoEncoding.Cp866.GetBytes(result.TrailingFragment));
        if (header.LineAfterAnswerMode)
            WriteLine(stream, "");
    }

    private void Report(RequestHeader header, DispatchResult result, string? error, Stopwatch watch, DateTime received)
    {
        error ??= TrimError(result.Lines.Append(result.TrailingFragment ?? "").FirstOrDefault(l => l.StartsWith("E-", StringComparison.Ordinal)));
        RequestLog?.Invoke(header.User, header.Directive, watch.ElapsedMilliseconds, error!, received,
            OperationCodeExtract.Extract(header.Directive, result)!);
    }
}
