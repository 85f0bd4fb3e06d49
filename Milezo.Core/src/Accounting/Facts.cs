namespace Milezo.Core.Accounting;

/// <summary>
/// Одно поле факта: строка ИЛИ число.
/// </summary>
public readonly struct FactField(bool isStr, string? s, double d)
{
    /// <summary>
    /// Derived from S, so a string field with an empty value reports itself as numeric.
    /// </summary>
    public bool IsStr => S != null;
    /// <summary>Строка; null — поле числовое.</summary>
    public string? S { get; } = isStr && s != "" ? s : null;
    /// <summary>Число — двойная точность.</summary>
    public double D { get; } = isStr ? 0 : d;

    public void Deconstruct(out bool isStr, out string? s, out double d)
    {
        isStr = IsStr;
        s = S;
        d = D;
    }
}

/// <summary>
/// Факт (запись журнала).
/// </summary>
public sealed class FactRecord
{
    public bool Active { get; internal set; } = true;
    public long N { get; internal set; }
    public int Year { get; internal set; }
    public int Month { get; internal set; }
    public int Day { get; internal set; }
    public byte Lbl { get; internal set; }
    public FactField[] Fields { get; internal set; } = Array.Empty<FactField>();
}

/// <summary>
/// Элемент поиска: номер поля, значение (строка или число) и пара символов переменной.
/// </summary>
public readonly struct SearchElem
{
    public int V { get; }
    public string S { get; }
    public double D { get; }
    public (char Vc, char Idx) Var { get; }
    public bool IsStr { get; }

    public SearchElem(int v, string s, double d, (char, char) var)
    {
        V = v;
        S = s;
        D = d;
        Var = var;
        // An empty string here means a numeric element; the other constructor sets the flag
        // explicitly instead.
        IsStr = s.Length > 0;
    }

    public SearchElem(int v, bool isStr, string s, double d, (char, char) var)
    {
        V = v;
        IsStr = isStr;
        S = s;
        D = d;
        Var = var;
    }
}
