using Milezo.Core.Diag;

namespace Milezo.Core.Box;

/// <summary>
/// Заглушка до переноса <c>Interpret</c>: любой
/// запрос на выполнение вычислительной части получает E-04 — ровно как в
/// PASCAL при непереносимом вычислительном ядре.
/// </summary>
public sealed class StubDirectiveDispatcher : IDirectiveDispatcher
{
    /// <summary>Диагностика command_line_count_exception (002.3, E-04).</summary>
    public const string BadCommandLine = "E-04: непpавильная команда";

    /// <inheritdoc />
    public DispatchResult Dispatch(RequestHeader header) =>
        new() { Lines = { BadCommandLine } };
}
