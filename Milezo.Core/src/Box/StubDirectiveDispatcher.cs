namespace Milezo.Core.Box;

/// <summary>
/// Заглушка диспетчера: любой запрос получает E-04.
/// </summary>
public sealed class StubDirectiveDispatcher : IDirectiveDispatcher
{
    /// <summary>Диагностика command_line_count_exception (002.3, E-04).</summary>
    public const string BadCommandLine = "E-04: непpавильная команда";

    /// <inheritdoc />
    public DispatchResult Dispatch(RequestHeader header) =>
        new() { Lines = { BadCommandLine } };
}
