using Milezo.Core.Records;
using Milezo.Core.Trees;

namespace Milezo.Core.Accounting;

/// <summary>
/// Изменяемое состояние вычислительного ядра: деревья, хранилища и текущие
/// целочисленные указатели GENERAL.PAS.
/// </summary>
public sealed class AccountingRuntime
{
    /// <summary>READ_ONLY="1" после входа в константные режимы.</summary>
    public bool ReadOnly { get; set; } = true;

    /// <summary>Единое дерево плана счетов.</summary>
    public required AccountTree Accounts { get; init; }

    /// <summary>Перекрёстная матрица.</summary>
    public required CrossMatrix Cross { get; init; }

    /// <summary>Хранилище значений SET и PLUS (EXTRA.B / EXTRA.E).</summary>
    public required ExtraStore Extra { get; init; }

    /// <summary>Хранилище построенных фактов.</summary>
    public required FactsStore Facts { get; init; }

    /// <summary>Необязательное файловое хранилище значений EXTRD.DAT.</summary>
    public ExtrdRuntime? Extrd { get; init; }

    /// <summary>Текущий месяц.</summary>
    public int CurrentMonth { get; set; }

    /// <summary>Флаги двенадцати месяцев: сохраняются ли их факты.</summary>
    public bool[] StoreFactsFlags { get; set; }

    /// <summary>Текущая проводка/документ; живёт внутри команд вычисления.</summary>
    public DocRecord? CurrentDoc { get; set; }

    /// <summary>Реализация VMR001 <c>AlfaFun(fth)</c>: счёт или <see langword="null"/>.</summary>
    public string? AlfaFun(string fth) =>
        Alfa.TryGetValue(fth, out string? chd) ? chd : null;

    /// <summary>Тихая регистрация VMR001 <c>DeposeAlfa</c>: существующий ключ не перезаписывается.</summary>
    public void DeposeAlfa(string fth, string chd) => Alfa.TryAdd(fth, chd);

    /// <summary>Дебет группы: счёт, на который ссылается $D в её программе.</summary>
    public string DollarDebet = "";
    /// <summary>Кредит группы: счёт для $K.</summary>
    public string DollarCredit = "";
    /// <summary>Параметр группы: счёт для $P.</summary>
    public string DollarParameter = "";

    /// <summary>Справочник ссылок ALFA.</summary>
    public Dictionary<string, string> Alfa { get; } = new(StringComparer.Ordinal);
}
