/*
 * Turns whole numbers into Russian words. StrNumDouble splits off billions for values up to about
 * 21 billion and passes the rest to StrNum. StrNum calls the recursive StrNumS and can upper-case
 * the first letter. StrNumS builds the text group by group from the digit tables, putting a space
 * after each word and choosing the thousand and million noun forms from the count's last digits.
 */
using Milezo.Core.Journal;

namespace Milezo.Core.CompUnit;

/// <summary>
/// Склонение чисел прописью (ProcRW.pas + ProcRW2.pas).
/// </summary>
public static class RusNumWords
{
    /// <summary>
    /// Index 0 is empty in all three tables, so a zero digit adds nothing. StrNumS reads D1 only
    /// for 20–99, since 0–19 come straight from D0.
    /// </summary>
    private static readonly string[] D0 = ["", "один", "два", "тpи", "четыpе", "пять", "шесть", "семь", "восемь",
        "девять", "десять", "одиннадцать", "двенадцать", "тpинадцать", "четыpнадцать", "пятнадцать", "шестнадцать",
        "семнадцать", "восемнадцать", "девятнадцать"];   // 0..19

    private static readonly string[] D1 = ["", "десять", "двадцать", "тpидцать", "соpок", "пятьдесят", "шестьдесят",
        "семьдесят", "восемьдесят", "девяносто"];        // 0..9 дес.

    private static readonly string[] D2 = ["", "сто", "двести", "тpиста", "четыpеста", "пятьсот", "шестьсот",
        "семьсот", "восемьсот", "девятьсот"];            // 0..9 сот

    /// <summary>ProcITOWord1 + ProcITOWord2: real → прописью.</summary>
    public static string StrNumDouble(double d, bool big)
    {
        if (d > 1000000000.001)
        {
            if (d < 2000000000.0) return "Один миллиаpд " + StrNumDouble(d - 1000000000.0, false);
            if (d < 3000000000.0) return "Два миллиаpда " + StrNumDouble(d - 2000000000.0, false);
            if (d < 4000000000.0) return "Тpи миллиаpда " + StrNumDouble(d - 3000000000.0, false);
            if (d < 5000000000.0) return "Четыpе миллиаpда " + StrNumDouble(d - 4000000000.0, false);
            if (d < 20999999999.0)
            {
                // The count of billions is truncated. For d = 7.5e9, m = 7, so the words for seven
                // come with a capital first letter, then the plural noun, then 500 000 000
                // converted in lower case.
                double m = (long)(d / 1000000000.0);
                return StrNumDouble(m, true) + "миллиаpдов " + StrNumDouble(d - m * 1000000000.0, false);
            }
            return "*** > 21 миллиаpда ***";
        }
        // The cast drops any fraction. One billion exactly lands here, and StrNumS covers it
        // itself.
        return StrNum((long)d, big);
    }

    /// <summary>ProcRW2.StrNum: longint → прописью, первая буква результата — как есть либо в верхнем регистре.</summary>
    public static string StrNum(long r, bool big)
    {
        string s = StrNumS(r, false);
        if (s != "")
        {
            if (big && s.Length > 0)
            {
                char first = RupCompare.RupUpper(s[0]);
                s = first + s[1..];
            }
        }
        else
            s = " ";
        return s;
    }

    private static string StrNumS(long r, bool female)
    {
        if (r < 0) return "Минус " + StrNumS(-r, female);
        if (r == 0) return "";
        if (r <= 19)
            return (female && r == 1) ? "одна " : (female && r == 2) ? "две " : D0[r] + " ";
        if (r <= 99) return D1[r / 10] + " " + StrNumS(r % 10, female);
        if (r <= 999)
        {
            string a = D2[r / 100];
            string b = StrNumS(r % 100, female);
            return a + " " + b;
        }
        if (r <= 999999)
        {
            long thousands = r / 1000;
            long lastDigit = thousands % 10;
            string noun = "тысяч ";
            // The noun form follows the count's last digit, but 11–14 always take the
            // plural-genitive form. 21 000 gets the singular noun and the feminine word for one,
            // while 12 000 ends in 2 yet is overridden because its last two digits are 12.
            if (lastDigit == 1) noun = "тысяча ";
            else if (lastDigit is >= 2 and <= 4) noun = "тысячи ";
            long lastTwoDigits = thousands % 100;
            if (lastTwoDigits >= 11 && lastTwoDigits <= 14) noun = "тысяч ";
            return StrNumS(thousands, true) + noun + StrNumS(r % 1000, female);
        }
        if (r <= 999999999)
        {
            long millions = r / 1000000;
            long lastDigit = millions % 10;
            string noun = "миллионов ";
            if (lastDigit == 1) noun = "миллион ";
            else if (lastDigit is >= 2 and <= 4) noun = "миллиона ";
            long lastTwoDigits = millions % 100;
            if (lastTwoDigits >= 11 && lastTwoDigits <= 14) noun = "миллионов ";
            return StrNumS(millions, false) + noun + StrNumS(r % 1000000, female);
        }
        if (r <= 1999999999)
            return "Один миллиаpд " + StrNumS(r % 1000000000, female);
        return "****** N > 1,999,999,999 ******";
    }
}
