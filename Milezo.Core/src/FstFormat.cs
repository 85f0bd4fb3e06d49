namespace Milezo.Core;

/// <summary>
/// The Pascal report transform <c>fst(r,n1,n2,fa,comma)</c>: a number
/// rendered into a fixed character-cell report column.
/// </summary>
public static class FstFormat
{
    /// <summary>
    /// <paramref name="n2"/> applies only when <paramref name="fullAccuracy"/>
    /// is set; otherwise it is forced to 0. The optional comma grouping
    /// skips a position whose left neighbour is a blank or a '-'. A result
    /// wider than <paramref name="n1"/> becomes a row of '*'.
    /// </summary>
    public static string Fst(double r, int n1, int n2, bool fullAccuracy, bool commaNumbers)
    {
        if (!fullAccuracy) n2 = 0;
        var s = CPrintf.Fixed(r, n1, n2);
        // The 30-character cut happens before grouping and before the width check.
        if (s.Length > 30) s = s[..30];
        if (commaNumbers)
        {
            // Length of the integer part: the field minus the fraction and its point.
            int la = s.Length;
            // la spans the integer part together with any leading blanks and '-'.
            if (n2 > 0) la -= n2 + 1;
            int k = 1;
            for (int j = la; j >= 2; j--)
            {
                // k counts integer positions from the right. An insert lands right of every j
                // still to be visited, so those indexes stay valid. For example, "1234567" gives
                // "1,234,567".
                if (k % 3 == 0 && s[j - 2] != ' ' && s[j - 2] != '-')
                    s = s.Insert(j - 1, ",");
                k++;
            }
            while (s.Length > n1 && s[0] == ' ') s = s[1..];
        }
        // The fallback is exactly n1 asterisks, never a truncated number.
        if (s.Length > n1) return new string('*', n1);
        return s;
    }
}
