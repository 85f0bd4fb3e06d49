namespace Milezo.Server.Manager;

/// <summary>
/// Действие над службами нескольких баз: какие базы пропустить, параллельное выполнение
/// (не больше заданного числа служб сразу) и итог для пользователя.
/// </summary>
internal static class ServiceBatch
{
    /// <summary>Итог по одной базе: выполнено (Done) либо ошибка или причина пропуска (Error).</summary>
    public sealed record Result(BaseEntry Entry, string? Done, string? Error);

    public static string OpName(ServiceOp op) => op switch
    {
        ServiceOp.Start => "Запуск",
        ServiceOp.Stop => "Остановка",
        ServiceOp.Restart => "Перезапуск",
        _ => "Переустановка",
    };

    /// <summary>
    /// Причина не трогать службу базы (null — выполнять). Тихий пропуск в итог не попадает:
    /// «все» не касаются баз без службы. Упавший сервер «Запустить все» пропускает — его
    /// запускают отдельно, разобравшись в причине.
    /// </summary>
    public static (string? Reason, bool Quiet) SkipReason(ServiceOp op, bool all, bool installed, bool duplicateName, bool crashed)
    {
        if (!installed) return ("служба не установлена", all);
        if (duplicateName) return ("имя службы используется несколькими базами списка", false);
        if (all && op == ServiceOp.Start && crashed)
            return ("сервер упал — разберитесь в причине и запустите его отдельно", false);
        return (null, false);
    }

    /// <summary>Выполняет действие над базами, не больше <paramref name="parallel"/> одновременно; исключение — ошибка этой базы.</summary>
    public static async Task<List<Result>> RunAsync(IReadOnlyList<BaseEntry> entries, Func<BaseEntry, string> action, int parallel)
    {
        using var slots = new SemaphoreSlim(parallel);
        var tasks = entries.Select(async entry =>
        {
            await slots.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(() => new Result(entry, action(entry), null)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return new Result(entry, null, ex.Message);
            }
            finally
            {
                slots.Release();
            }
        }).ToList();
        return (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
    }

    /// <summary>Заголовок и текст итога: строка на базу, в порядке списка.</summary>
    public static (string Title, string Message) Summary(ServiceOp op, IReadOnlyList<Result> results)
    {
        int done = results.Count(r => r.Error == null);
        string title = $"{OpName(op)} серверов: выполнено {done} из {results.Count}";
        var lines = results.Select(r => r.Entry.Name + ": " + (r.Error == null ? r.Done : "НЕ ВЫПОЛНЕНО — " + r.Error));
        return (title, string.Join("\r\n", lines));
    }
}
