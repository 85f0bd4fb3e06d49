namespace Milezo.Core;

/// <summary>
/// Turbo Pascal value semantics: 1-based strings, 64-bit Real rounding.
/// </summary>
public static class PasOps
{
    /// <summary>
    /// Turbo Pascal <c>Round</c>: half away from zero.
    /// </summary>
    public static long Round(double x)
    {
        // The cast truncates toward zero, so the ±0.5 shift gives half away from zero. For
        // example, 2.5 gives 3 and -2.5 gives -3.
        return (long)(x < 0 ? x - 0.5 : x + 0.5);
    }

    /// <summary>
    /// Rounds half away from zero and wraps the result to a 32-bit Integer;
    /// NaN and values beyond the 64-bit range give 0.
    /// </summary>
    public static int Round32(double x)
    {
        double r = x < 0 ? x - 0.5 : x + 0.5;
        // long.MaxValue + 1.0 is exactly 2^63. Values at or above it, or below long.MinValue,
        // would not fit the cast.
        if (double.IsNaN(r) || r >= long.MaxValue + 1.0 || r < long.MinValue) return 0;
        // In an unchecked context the narrowing keeps the low 32 bits. For example, 2^32 + 5 gives
        // 5.
        return (int)(long)r;
    }

    /// <summary>
    /// Truncates toward zero. For example, -2.7 gives -2.
    /// </summary>
    public static long Trunc(double x) => (long)x;

    /// <summary>Pascal <c>Pos</c>: 1-based position or 0.</summary>
    public static int Pos(string sub, string s)
    {
        // An empty sub gives 0, not the 1 that IndexOf's 0 would map to.
        if (sub.Length == 0) return 0;
        int i = s.IndexOf(sub, StringComparison.Ordinal);
        return i < 0 ? 0 : i + 1;
    }

    /// <summary>Pascal <c>Copy</c> with 1-based start; clamps length.</summary>
    public static string Copy(string s, int i, int n)
    {
        if (n <= 0 || i > s.Length) return "";
        if (i < 1)
        {
            // Positions before 1 use up part of the count. For example, Copy("abc", -1, 4) keeps n
            // = 2 and gives "ab".
            n += i - 1;
            i = 1;
            if (n <= 0) return "";
        }
        int available = Math.Min(n, s.Length - i + 1);
        return s.Substring(i - 1, available);
    }

    /// <summary>
    /// String equality that ignores trailing blanks, so e.g.
    /// <c>'A' = 'A  '</c> holds. Operands whose first characters differ
    /// are rejected at once, and a blank or empty operand never matches.
    /// </summary>
    public static bool EqStr(string s1, string s2)
    {
        int l1 = s1.Length, l2 = s2.Length;
        // This check runs before trimming, so "A" against "B  " fails here.
        if (l1 > 0 && l2 > 0 && s1[0] != s2[0]) return false;
        while (l1 > 0 && s1[l1 - 1] == ' ') l1--;
        // Two blank or empty operands are also unequal; EqStr("", "") is false.
        if (l1 == 0) return false;
        while (l2 > 0 && s2[l2 - 1] == ' ') l2--;
        if (l2 == 0) return false;
        return string.CompareOrdinal(s1[..l1], s2[..l2]) == 0;
    }

    /// <summary>Pascal <c>sempty</c>: every character is a blank.</summary>
    public static bool EmptyS(string s)
    {
        foreach (var c in s) if (c != ' ') return false;
        // An empty string counts as blank.
        return true;
    }
}
