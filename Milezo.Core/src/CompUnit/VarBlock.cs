/*
 * Stores variables addressed by a pair of characters, each holding a number and a string, and
 * fills in the date variables. ForStartup builds a new block from the clock and date context.
 * InitForRun wipes every variable of an existing block, then writes the period and current-date
 * values and the period texts Date1 and Date2.
 */
using Milezo.Core.Journal;

namespace Milezo.Core.CompUnit;

/// <summary>
/// TxmVar (UFSvComp.pas): блок переменных XRW Mark2. Real/String индексируются парой символов.
/// Длина String обрезается до 255 символов.
/// </summary>
public sealed class VarBlock
{
    /// <summary>
    /// Both arrays are indexed directly by the two character codes, so only codes 0–255 are valid.
    /// Each block holds 65 536 numbers and string references.
    /// </summary>
    private readonly double[,] _r = new double[256, 256];
    private readonly string[,] _s = new string[256, 256];

    public double GetR(char c1, char c2) => _r[c1, c2];
    public string GetS(char c1, char c2) => _s[c1, c2] ?? "";
    public void Set(char c1, char c2, double r, string s)
    {
        _r[c1, c2] = r;
        // The number and string are always written together, so setting one resets the other.
        _s[c1, c2] = s.Length > 255 ? s[..255] : s;
    }

    public string Date1 { get; private set; } = "1";
    public string Date2 { get; private set; } = "";

    /// <summary>
    /// Index 0 is empty so month numbers 1–12 index directly.
    /// </summary>
    private static readonly string[] RusMonthF =
        ["", "янваpя", "февpаля", "маpта", "апpеля", "мая", "июня", "июля", "августа", "сентябpя", "октябpя", "ноябpя", "декабpя"];

    /// <summary>Блок для старта: текущая дата в MC/DC/YC/YR/MR/DR/WR.</summary>
    public static VarBlock ForStartup(ServerDateContext date, ServerClock clock)
    {
        var block = new VarBlock();
        DateOnly today = clock.Today;
        // MC, DC and the R variables come from the clock, but YC comes from the date context's
        // year. WR is the DayOfWeek value, 0 for Sunday to 6 for Saturday.
        block.Set('M', 'C', today.Month, "");
        block.Set('D', 'C', today.Day, "");
        block.Set('Y', 'C', date.Year, "");
        block.Set('Y', 'R', today.Year, "");
        block.Set('M', 'R', today.Month, "");
        block.Set('D', 'R', today.Day, "");
        block.Set('W', 'R', (int)today.DayOfWeek, "");
        return block;
    }

    /// <summary>
    /// InitDEFINEVAR → SaveUpDateInDEFINEVAR: перенос ForM*/ForD* сообщения бланка.
    /// </summary>
    public void InitForRun(int forMF, int forML, int forDF, int forDL, int trueMonth, int trueDay, int year,
        ServerClock clock)
    {
        Array.Clear(_r);
        Array.Clear(_s);
        Set('M', 'F', forMF, "");
        Set('M', 'L', forML, "");
        Set('D', 'F', forDF, "");
        Set('D', 'L', forDL, "");
        Set('M', 'C', trueMonth, "");
        Set('D', 'C', trueDay, "");
        Set('Y', 'C', year, "");
        DateOnly today = clock.Today;
        Set('Y', 'R', today.Year, "");
        Set('M', 'R', today.Month, "");
        Set('D', 'R', today.Day, "");
        Set('W', 'R', (int)today.DayOfWeek, "");
        // A zero first day becomes 1, and a zero last day becomes MonthLen of the last month in
        // the given year. The month name is appended only for months 1–12.
        Date1 = forDF == 0 ? "1" : forDF.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Date2 = (forDL == 0 ? ServerDateContext.MonthLen(forML, year) : forDL).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (forMF is >= 1 and <= 12) Date1 += " " + RusMonthF[forMF];
        if (forML is >= 1 and <= 12) Date2 += " " + RusMonthF[forML];
    }
}
