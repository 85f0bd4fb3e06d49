namespace Milezo.Core.Journal;

/// <summary>
/// What Milezo takes as "today": the system clock, or a fixed date for tests.
/// </summary>
public sealed class ServerClock
{
    /// <summary>
    /// Also the fallback for a date file that cannot be read or parsed, so it must be set whenever
    /// _dateFile is.
    /// </summary>
    private readonly DateOnly? _fixedDate;
    private readonly string? _dateFile;
    private DateOnly? _lastFileDate;

    private ServerClock(DateOnly? fixedDate, string? dateFile = null)
    {
        _fixedDate = fixedDate;
        _dateFile = dateFile;
    }

    public DateOnly Today => _dateFile is null
        ? _fixedDate ?? DateOnly.FromDateTime(DateTime.Now)
        : ReadDateFile();

    /// <summary>
    /// A fixed or file clock always reports midnight, so stamps made under test do not depend on
    /// the wall clock.
    /// </summary>
    public TimeOnly Now => _fixedDate is null ? TimeOnly.FromDateTime(DateTime.Now) : new TimeOnly(0, 0);

    public static ServerClock System { get; } = new(null);


    public static ServerClock Fixed(int year, int month, int day) => new(new DateOnly(year, month, day));

    /// <summary>The date comes from a text file, which the system around the server can set.</summary>
    public static ServerClock FromFile(string path) => new(new DateOnly(2000, 1, 1), path);

    /// <summary>
    /// An unparsable or unreadable file keeps the last good date; before any good read this is the
    /// fixed start date.
    /// </summary>
    private DateOnly ReadDateFile()
    {
        try
        {
            if (DateOnly.TryParseExact(File.ReadAllText(_dateFile!).Trim(), "yyyy-MM-dd", out DateOnly date))
            {
                _lastFileDate = date;
                return date;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The file is lost: the last date, or else the fixed start date.
        }
        return _lastFileDate ?? _fixedDate!.Value;
    }
}
