namespace Milezo.Core.Box;

/// <summary>
/// Перезагрузка базы (W OFF): новый обработчик продолжает каталог box прежнего без стартовой очистки,
/// чтобы ещё не забранные ответы (в том числе на сам W OFF) остались в каталоге; замок запросов тоже общий,
/// так что клиент канала, ещё занятый прежним обработчиком, не работает одновременно с новым.
/// </summary>
public sealed partial class BoxProcessor
{
    public void ContinueBox(BoxProcessor previous) => (_boxDir, _gate) = (previous._boxDir, previous._gate);
}
