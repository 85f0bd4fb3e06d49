namespace Milezo.Core.Journal;

/// <summary>
/// Числовой ключ даты-времени, записанной строкой из 10 цифр в формате <c>DDMMhhmmss</c>.
/// </summary>
public static class IntDes
{
    /// <summary>
    /// Преобразует строку <c>DDMMhhmmss</c> в число секунд (месяц считается за 31 день); при длине не 10 — 0.
    /// </summary>
    public static long Fun(string s)
    {
        // Characters are not checked to be digits, so non-digit input gives an arbitrary number
        // rather than an error.
        if (s.Length != 10) return 0;
        long day = (s[0] - '0') * 10 + (s[1] - '0');
        long month = (s[2] - '0') * 10 + (s[3] - '0');
        long hour = (s[4] - '0') * 10 + (s[5] - '0');
        long minute = (s[6] - '0') * 10 + (s[7] - '0');
        long second = (s[8] - '0') * 10 + (s[9] - '0');
        // Digits 2..3 are weighted as 31 days each, so keys sort by month first, then day and
        // time. Example: "0502103000" = 5*86400 + 2*2678400 + 10*3600 + 30*60 = 5826600.
        return (day * 3600L * 24) + (month * 3600L * 24 * 31) + (hour * 3600) + (minute * 60) + second;
    }
}
