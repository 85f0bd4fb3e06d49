namespace Milezo.Core.Box;

/// <summary>
/// Побайтовая лексика MileZo: буквы свёртываются только в латинице
/// 'a'..'z' (0x61..0x7A); русские буквы неизменны и различаются со своим регистром.
/// </summary>
internal static class MilezoAscii
{
    /// <summary>Свёртка регистра: буквы a..z (0x61..0x7A) переводятся в верхний регистр, иные неизменны.</summary>
    public static char UpCase(char c) => c is >= 'a' and <= 'z' ? (char)(c - 32) : c;

    /// <summary>Сравнение строк без учёта регистра латиницы; строки разной длины не равны.</summary>
    public static bool EqStrLat(string a, string b)
    {
        // Lengths are compared first; the per-character loop assumes equal lengths and would
        // otherwise index past the shorter string.
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (UpCase(a[i]) != UpCase(b[i]))
            {
                return false;
            }
        }

        return true;
    }
}
