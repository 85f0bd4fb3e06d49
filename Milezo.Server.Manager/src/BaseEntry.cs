using System.Text.Json.Serialization;

namespace Milezo.Server.Manager;

public sealed class BaseEntry
{
    /// <summary>Имя сервиса этого экземпляра: с суффиксом — «MilezoServer-NA», без — «MilezoServer».</summary>
    [JsonIgnore]
    public string ServiceName => string.IsNullOrEmpty(ServiceSuffix) ? "MilezoServer" : "MilezoServer-" + ServiceSuffix;

    public string Name { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string BoxDir { get; set; } = "";
    /// <summary>Суффикс имени сервиса у этого экземпляра («NA», «SB»...).</summary>
    public string ServiceSuffix { get; set; } = "";
    /// <summary>Имя сервера из списка серверов (MilezoManager.servers.json), назначенного базе.</summary>
    public string Server { get; set; } = "";
    /// <summary>Исполняемый файл назначенного сервера (полный путь).</summary>
    public string ServerExe { get; set; } = "";

    /// <summary>Архивирование этого экземпляра (вкладка «Архивирование»). Null, если ещё не настраивалось.</summary>
    public ArchiveOptions? Archive { get; set; }
    /// <summary>Параметры режима ожидания этого экземпляра.</summary>
    public StandbyOptions? Standby { get; set; }
}

/// <summary>
/// Параметры архивирования базы: списки масок, куда писать архивы, тип и расписание.
/// Пустой список «что записывать» означает весь каталог базы.
/// </summary>
public sealed class ArchiveOptions
{
    /// <summary>Выполнять архивирование по расписанию (ручная кнопка «Архивировать сейчас» доступна в любом случае).</summary>
    public bool Enabled { get; set; }
    /// <summary>Что записывать: маски «каталог\маска» / «C:\путь\маска*.ext»; пустой список — весь каталог базы.</summary>
    public List<string> Includes { get; set; } = new();
    /// <summary>Что НЕ записывать: маски (например «*.TMP»).</summary>
    public List<string> Excludes { get; set; } = new();
    /// <summary>Куда записывать архивы.</summary>
    public string DestDir { get; set; } = "";
    /// <summary>Инкрементный архив: только файлы, изменившиеся с прошлого архива.</summary>
    public bool Incremental { get; set; }
    /// <summary>Через сколько дней создавать следующий архив.</summary>
    public int PeriodDays { get; set; } = 1;
    /// <summary>Время суток запуска «ЧЧ:ММ» (например 03:00 — ночью).</summary>
    public string TimeOfDay { get; set; } = "03:00";
    /// <summary>Момент последнего удачного архивирования (UTC), для расписания.</summary>
    public DateTime? LastArchiveUtc { get; set; }
    /// <summary>Итоги последнего удачного архивирования.</summary>
    public string LastArchiveInfo { get; set; } = "";
}

/// <summary>
/// Перевод сервера в режим ожидания после простоя без соединений.
/// </summary>
public sealed class StandbyOptions
{
    /// <summary>Включить перевод в ожидание.</summary>
    public bool Enabled { get; set; }
    /// <summary>Минут без соединений, после которых сервер переводится в ожидание.</summary>
    public int IdleTimeoutMin { get; set; } = 30;
}
