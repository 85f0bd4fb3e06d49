using System.Globalization;

namespace Milezo.Core.Journal;

/// <summary>
/// Milezo's rule for the true date: the book year follows the clock, but in another year
/// 31 December is taken as the true date.
/// </summary>
public sealed class ServerDateContext
{
    private ServerDateContext(int year, int trueMonth, int trueDay)
    {
        Year = year;
        TrueMonth = trueMonth;
        TrueDay = trueDay;
    }

    /// <summary>The book year in full, four digits.</summary>
    public int Year { get; }
    /// <summary>The true month, the one we are now in.</summary>
    public int TrueMonth { get; }
    /// <summary>The true day, the one we are now in.</summary>
    public int TrueDay { get; }

    /// <summary>
    /// File  : FBPINIT.PAS:283-318 (ProcessServerDate)
    /// </summary>
    public static ServerDateContext Detect(string workDirName, ServerClock clock)
    {
        DateOnly clockDate = clock.Today;
        // Clock years before 1990 are raised to 1990.
        int defaultYear = clockDate.Year < 1990 ? 1990 : clockDate.Year;

        int monthPlus = ReadMonthPlus(workDirName);

        // The highest existing year file, or the default year.
        int foundYear = 0;
        try
        {
            foreach (string file in Directory.EnumerateFiles(workDirName, "*.F3P", FileMasks.AnyCase))
            {
                string name = Path.GetFileName(file);
                // Only files whose name starts with four digits count; a sign or spaces in the
                // year prefix are rejected by NumberStyles.None.
                if (name.Length >= 4 && int.TryParse(name[..4], NumberStyles.None, CultureInfo.InvariantCulture, out int year)
                    && year > foundYear)
                {
                    foundYear = year;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The work folder can't be read (gone, say); the search stops there.
        }

        int trueMonth, trueDay;
        // Month plus offset beyond 11 pins the date to 31 December, e.g. month 10 with offset 2
        // gives 12/31.
        if (clockDate.Month + monthPlus > 11)
        {
            trueMonth = 12;
            trueDay = 31;
        }
        else
        {
            trueMonth = clockDate.Month + monthPlus;
            trueDay = clockDate.Day;
        }

        // Any existing year file wins; a year other than the clock's year, older or newer, is
        // taken as at 31 December.
        if (foundYear > 0)
        {
            if (foundYear == defaultYear)
            {
                return new ServerDateContext(foundYear, trueMonth, trueDay);
            }
            // The current year has no file yet: a file of another year is taken as at 31 December.
            return new ServerDateContext(foundYear, 12, 31);
        }
        return new ServerDateContext(defaultYear, trueMonth, trueDay);
    }


    public string? FindFutureMonthFile(string workDirName)
    {
        // Searches only months after TrueMonth within Year; returns the first existing file, or
        // null when TrueMonth is 12.
        for (int m = TrueMonth + 1; m <= 12; m++)
        {
            string candidate = JournalDatabase.Sym(Year, m);
            if (File.Exists(Path.Combine(workDirName, candidate)))
            {
                return candidate;
            }
        }
        return null;
    }

    private static readonly int[] LenMonth = [0, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    /// <summary>
    /// F3P:UTIL.PAS:783-793 (MonthLen)
    /// </summary>
    public static int MonthLen(int month, int year)
    {
        if (month == 2)
        {
            // Every year divisible by four counts as a leap year, with no century rule, so 1900
            // gives 29 days.
            if ((year / 4) * 4 == year) return 29;
            return 28;
        }
        // Month must be 1 to 12; index 0 is a placeholder and other values throw.
        return LenMonth[month];
    }

    private static int ReadMonthPlus(string workDirName)
    {
        try
        {
            string monthPlusFile = Path.Combine(workDirName, "M_PLUS");
            if (!File.Exists(monthPlusFile))
            {
                return 0;
            }
            using StreamReader reader = new(monthPlusFile);
            string? firstLine = reader.ReadLine();
            if (firstLine is null)
            {
                return 0;
            }
            // Only the first ten characters are read as the number; a missing, empty, unparsable
            // or negative value gives offset 0.
            if (firstLine.Length > 10)
            {
                firstLine = firstLine[..10];
            }
            if (!int.TryParse(firstLine.TrimStart(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int monthPlus))
            {
                return 0;
            }
            return monthPlus < 0 ? 0 : monthPlus;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
