namespace Milezo.Core.Journal;

/// <summary>
/// Названия месяцев (с 1): R — именительный падеж, F — родительный; написание как в ответах сервера.
/// </summary>
public static class RusMonths
{
    public static readonly string[] R =
        ["", "янваpь", "февpаль", "маpт", "апpель", "май", "июнь", "июль", "август", "сентябpь", "октябpь", "ноябpь", "декабpь"];

    public static readonly string[] F =
        ["", "янваpя", "февpаля", "маpта", "апpеля", "мая", "июня", "июля", "августа", "сентябpя", "октябpя", "ноябpя", "декабpя"];
}
