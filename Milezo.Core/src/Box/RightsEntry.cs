namespace Milezo.Core.Box;

/// <summary>
/// Запись прав пользователя: пароль, период, ветви прав, формы, списки пользователей
/// журнала и удаления, признаки прав и исходные строки записи.
/// </summary>
public sealed class RightsEntry
{
    /// <summary>Предел длины имени пользователя.</summary>
    public const int NameLimit = 12;

    /// <summary>
    /// User and password are set by the constructor; NameLimit is not applied here.
    /// </summary>
    public string User { get; set; }
    public string Pswd { get; set; }

    public string PeriodSpec { get; set; } = "";
    public List<BranchRight> Branches { get; } = new();

    /// <summary>Формы, доступные пользователю.</summary>
    public List<string> Forms { get; } = new();

    public List<string> JournalUsers { get; } = new();
    public List<string> DeleteUsers { get; } = new();

    /// <summary>Право U.</summary>
    public bool RightU { get; set; }

    /// <summary>Право E.</summary>
    public bool RightE { get; set; }

    /// <summary>Право P.</summary>
    public bool RightP { get; set; }

    /// <summary>Разрешённые месяцы периода; <c>null</c> — не заданы.</summary>
    public bool[]? PeriodMonths { get; set; }

    /// <summary>Номер пользователя в файле прав (с 1), как его возвращает Authenticate.</summary>
    public int RId { get; internal set; }

    /// <summary>Исходные строки записи.</summary>
    public List<string> RawLines { get; } = new();

    public RightsEntry(string user, string pswd)
    {
        User = user;
        Pswd = pswd;
    }
}
