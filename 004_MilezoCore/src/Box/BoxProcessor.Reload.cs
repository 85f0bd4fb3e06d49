namespace Milezo.Core.Box;

/// <summary>
/// Перезагрузка базы (W OFF): новый обработчик продолжает каталог box прежнего без стартовой очистки,
/// чтобы ещё не забранные ответы (в том числе на сам W OFF) остались в каталоге.
/// </summary>
public sealed partial class BoxProcessor
{
    public void ContinueBox(BoxProcessor previous) => _boxDir = previous._boxDir;
}
