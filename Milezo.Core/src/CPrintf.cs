using System.Globalization;

namespace Milezo.Core;

/// <summary>
/// Fixed and scientific number rendering in the manner of the Pascal
/// runtime's <c>CPRINTF</c> unit. Digits come from a 17-significant-digit
/// decimal rendering of the value and are rounded half up.
/// </summary>
public static class CPrintf
{
    private const int MaxSignificantDigits = 17;

    /// <summary>
    /// <c>make_fix</c>: <paramref name="x"/> with <paramref name="precision"/>
    /// fraction digits, right-justified in <paramref name="width"/>. The
    /// 17 significant digits are placed positionally and rounded half up at
    /// the requested precision; non-finite values use the .NET form.
    /// </summary>
    public static string Fixed(double x, int width, int precision)
    {
        // Without this, -0.0 would format with a leading '-' and zero would print as "-0.00".
        if (x == 0) x = 0; // fold -0.0 to +0.0
        // NaN and infinities have no digits to split, so their invariant text is padded as it
        // stands.
        if (!double.IsFinite(x)) return x.ToString($"F{precision}", CultureInfo.InvariantCulture).PadLeft(width);
        // "E16" gives one digit before the point and sixteen after, so 17 significant digits, and
        // an exponent of at least three digits. For example, 1234.5 gives
        // "1.2345000000000000E+003".
        var ed = x.ToString("E16", CultureInfo.InvariantCulture);     // e.g. -1.2345678901234567E-308
        bool neg = ed[0] == '-';
        var epos = ed.IndexOf('E');
        var ex = int.Parse(ed[(epos + 1)..], CultureInfo.InvariantCulture);
        var mant = ed[(neg ? 1 : 0)..epos].Replace(".", "");          // 17 digits
        // Decompose into integer part + fractional digits.
        string intPart, fracDigits;
        if (ex >= 0)
        {
            int intLen = ex + 1;
            // All 17 digits fall left of the point, so zeros fill the rest. For example, 1e20 has
            // ex = 20 and gives the mantissa plus four zeros.
            if (intLen >= MaxSignificantDigits)
            { intPart = mant + new string('0', intLen - MaxSignificantDigits); fracDigits = ""; }
            else
            { intPart = mant[..intLen]; fracDigits = mant[intLen..]; }
        }
        else
        {
            intPart = "0";
            // For a negative exponent, -ex - 1 zeros come before the mantissa. For example, 0.05
            // has ex = -2 and gives fracDigits "05000000000000000".
            fracDigits = new string('0', -ex - 1) + mant;
        }

        if (precision == 0)
        {
            // With no fraction shown, only the first fraction digit decides. The empty fraction
            // makes RoundUp carry straight into intPart.
            if (fracDigits.Length > 0 && fracDigits[0] >= '5') intPart = RoundUp(intPart, "").Item1;
            return Pad((neg ? "-" : "") + intPart, width);
        }

        if (fracDigits.Length <= precision)
            fracDigits = fracDigits.PadRight(precision, '0');
        else if (fracDigits[precision] >= '5')
        {
            var (ip, fp) = RoundUp(intPart, fracDigits[..precision]);
            intPart = ip; fracDigits = fp;
        }
        else fracDigits = fracDigits[..precision];

        // A negative value that rounds to zero keeps its sign. For example, -0.001 at precision 2
        // gives "-0.00".
        return Pad((neg ? "-" : "") + intPart + "." + fracDigits, width);
    }

    /// <summary>
    /// <c>make_scien(1, x, 1)</c>: sign-magnitude '±d.ddddddddddddddE±eee'
    /// with 14 fraction digits. The 17-digit mantissa is rounded half up
    /// to 15 significant digits.
    /// </summary>
    public static string Scientific14(double x)
    {
        // Both zeros take this branch, so zero never carries a sign here.
        if (x == 0) return "0.00000000000000E+000";
        if (!double.IsFinite(x)) return x.ToString("E14", CultureInfo.InvariantCulture);
        var ed = x.ToString("E16", CultureInfo.InvariantCulture);
        bool neg = ed[0] == '-';
        var epos = ed.IndexOf('E');
        var ex = int.Parse(ed[(epos + 1)..], CultureInfo.InvariantCulture);
        var mant = ed[(neg ? 1 : 0)..epos].Replace(".", "").ToCharArray();

        // Round half up to 15 significant digits with a carry chain.
        if (mant[15] >= '5')
        {
            // The carry starts at the 15th digit; trailing nines become zeros.
            int p = 14;
            while (p >= 0 && mant[p] == '9') { mant[p] = '0'; p--; }
            // All 15 digits were nines, so the mantissa becomes 1 followed by zeros and the
            // exponent grows by one.
            if (p < 0) { mant[0] = '1'; ex += 1; }
            else mant[p]++;
        }

        var body = mant[0] + "." + new string(mant, 1, 14);
        var esign = ex < 0 ? "-" : "+";
        // The exponent is zero-padded to three digits. For example, -5 gives "E-005".
        var ea = Math.Abs(ex).ToString("000", CultureInfo.InvariantCulture);
        return (neg ? "-" : "") + body + "E" + esign + ea;
    }

    /// <summary>Round up the concatenated digit string by one unit in the
    /// last place, propagating the carry leftwards across both parts.</summary>
    private static (string, string) RoundUp(string intPart, string fracPart)
    {
        var fd = fracPart.ToCharArray();
        for (int i = fd.Length - 1; i >= 0; i--)
        {
            if (fd[i] != '9') { fd[i]++; return (intPart, new string(fd)); }
            fd[i] = '0';
        }
        var id = intPart.ToCharArray();
        for (int i = id.Length - 1; i >= 0; i--)
        {
            if (id[i] != '9') { id[i]++; return (new string(id), new string(fd)); }
            id[i] = '0';
        }
        // A carry out of every integer digit adds a leading 1. For example, "99" and "99" give
        // "100" and "00".
        return ("1" + new string(id), new string(fd));
    }

    /// <summary>
    /// Never truncates; a result wider than width is returned whole.
    /// </summary>
    private static string Pad(string s, int width) => s.Length < width ? s.PadLeft(width) : s;
}
