/*
 * Spells integers in Russian words by recursion, one range per branch, with a trailing space after
 * each word. StrNumS peels off millions, then thousands, then hundreds, tens and units, and takes
 * each word from the D0, D1 and D2 tables. StrNum wraps it to capitalise the first letter and to
 * turn an empty result into a single space. StrNumDouble adds billions above the long-based path
 * and stops at about 21 billion.
 */
using System;
using Milezo.Core.Journal;

namespace Milezo.Core.CompUnit;

/// <summary>
/// Russian number-to-words spelling.
/// </summary>
public static class RusNumWords
{
    /// <summary>Spells a number that may exceed the billion range.</summary>
    public static string StrNumDouble(double d, bool big)
    {
        // Values up to 1e9 plus a small margin go straight to the integer path; the fraction is
        // truncated by the cast at the end.
        if (d > 1000000000.001)
        {
            // The first four billion counts have their own singular and paucal forms, and the
            // remainder is spelled without capitalisation.
            if (d < 2000000000.0) return "Один миллиаpд " + StrNumDouble(d - 1000000000.0, false);
            if (d < 3000000000.0) return "Два миллиаpда " + StrNumDouble(d - 2000000000.0, false);
            if (d < 4000000000.0) return "Тpи миллиаpда " + StrNumDouble(d - 3000000000.0, false);
            if (d < 5000000000.0) return "Четыpе миллиаpда " + StrNumDouble(d - 4000000000.0, false);
            // For 5 to about 21 billion the count is spelled separately. For example, 7.3e9 gives
            // a=7, so the result is "Семь " + "миллиаpдов " + the words for 300,000,000.
            if (d < 20999999999.0) { double a = Math.Floor(d / 1000000000.0); return StrNumDouble(a, true) + "миллиаpдов " + StrNumDouble(d - (a * 1000000000.0), false); }
            return "*** > 21 миллиаpда ***";
        }
        return StrNum((long)d, big);
    }

    /// <summary>Spells an integer, optionally with a capital first letter.</summary>
    public static string StrNum(long r, bool big)
    {
        // For zero StrNumS returns an empty string, so the else branch gives a single space
        // instead.
        string s = StrNumS(r, false);
        if (s != "")
        {
            // Only the first character is replaced, by what RupCompare.RupUpper returns; the rest
            // keeps the lower case produced by the tables.
            if (big && s.Length > 0) { char first = RupCompare.RupUpper(s[0]); s = first + s.Substring(1); }
        }
        else s = " ";
        return s;
    }

    /// <summary>
    /// The female flag chooses "одна"/"две" for 1 and 2, as the thousands branch needs; it is
    /// passed down unchanged to the lower digits.
    /// </summary>
    private static string StrNumS(long r, bool female)
    {
        // Negative values get a prefix and are spelled as their absolute value.
        if (r < 0) return "Минус " + StrNumS(-r, female);
        if (r == 0) return "";
        // Up to 19 is one table word; for example, 21 reaches the next line as "двадцать " +
        // StrNumS(1).
        if (r <= 19) { if (female) { if (r == 1) return "одна "; if (r == 2) return "две "; } return D0[r] + " "; }
        if (r <= 99) return D1[r / 10] + " " + StrNumS(r % 10, female);
        if (r <= 999) { string h = D2[r / 100]; string b = StrNumS(r % 100, female); return h + " " + b; }
        if (r <= 999999)
        {
            long t = r / 1000; long p = t % 10; string w = "тысяч ";
            if (p == 1) w = "тысяча "; else if (p == 2 || p == 3 || p == 4) w = "тысячи ";
            // Endings 11 to 14 always take the genitive plural. 12000 has last digit 2, but k=12,
            // so the result is "двенадцать тысяч".
            long k = t % 100; if (k >= 11 && k <= 14) w = "тысяч ";
            // The thousands count is spelled with female forms, so 2000 becomes "две тысячи ".
            return StrNumS(t, true) + w + StrNumS(r % 1000, female);
        }
        if (r <= 999999999)
        {
            long m = r / 1000000; long p = m % 10; string w = "миллионов ";
            if (p == 1) w = "миллион "; else if (p == 2 || p == 3 || p == 4) w = "миллиона ";
            long k = m % 100; if (k >= 11 && k <= 14) w = "миллионов ";
            // The millions count uses masculine forms; the remainder keeps the caller's female
            // flag.
            return StrNumS(m, false) + w + StrNumS(r % 1000000, female);
        }
        if (r <= 1999999999)
            return "Один миллиаpд " + StrNumS(r % 1000000000, female);
        // Anything above this reaches a fixed marker string rather than words.
        return "****** N > 1,999,999,999 ******";
    }

    /// <summary>
    /// D0 is indexed 0..19, D1 by tens digit and D2 by hundreds digit; index 0 is empty, so a zero
    /// digit adds no word.
    /// </summary>
    private static readonly string[] D0 = ["", "один", "два", "тpи", "четыpе", "пять", "шесть", "семь", "восемь", "девять", "десять", "одиннадцать", "двенадцать", "тpинадцать", "четыpнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать"];
    private static readonly string[] D1 = ["", "десять", "двадцать", "тpидцать", "соpок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто"];
    private static readonly string[] D2 = ["", "сто", "двести", "тpиста", "четыpеста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот"];
}
