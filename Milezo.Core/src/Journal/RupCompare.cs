namespace Milezo.Core.Journal;

/// <summary>
/// Сравнение без учёта регистра латиницы и кириллицы (а..я, ё); прочие знаки неизменны.
/// </summary>
public static class RupCompare
{
    /// <summary>Верхний регистр буквы латиницы или кириллицы.</summary>
    public static char RupUpper(char c) => c switch
    {
        >= 'a' and <= 'z' => (char)(c - 32),
        >= 'а' and <= 'я' => (char)(c - 32),
        'ё' => 'Ё',
        _ => c,
    };

    /// <summary>Равенство строк без учёта регистра; строки разной длины не равны.</summary>
    public static bool EqStrRup(string a, string b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (RupUpper(a[i]) != RupUpper(b[i])) return false;
        return true;
    }
}
