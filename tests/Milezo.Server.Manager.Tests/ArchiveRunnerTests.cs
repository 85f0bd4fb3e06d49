/*
 * Tests for ArchiveRunner. They check which files go into full and incremental zip archives, how
 * include and exclude masks select files, and when the archive schedule falls due. Each test
 * builds a throwaway data folder with TempDir, runs the archiver, and reads the entry names back
 * out of the resulting zip.
 */
using System.IO.Compression;

namespace Milezo.Server.Manager.Tests;

public sealed class ArchiveRunnerTests
{
    /// <summary>
    /// Returns the entry paths of a zip file in ordinal order, so the assertions do not depend on
    /// the order in which the archiver wrote them.
    /// </summary>
    private static List<string> Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    [Fact]
    public void FullTakesTheWholeBaseAndIncrementalOnlyTheChangedFiles()
    {
        using var dir = new TempDir();
        var entry = new BaseEntry { Name = "Base", DataDir = dir.Path("data"), Archive = new ArchiveOptions { DestDir = dir.Path("arc") } };
        dir.File("data/ACNT.A3P");
        dir.File("data/J/2024.F3P");
        // WORK.TMP and the status file are written so that the first assertion can show they are
        // left out of the full archive.
        dir.File("data/WORK.TMP");
        dir.File("data/_STATUS_.MILEZO", "state=down");

        var full = ArchiveRunner.Run(entry);

        Assert.True(full.Success, full.Message);
        Assert.Equal(["ACNT.A3P", "J/2024.F3P"], Entries(full.ArchivePath));

        // The same entry is switched to incremental mode, so this run is compared against the
        // state recorded by the full run above.
        entry.Archive.Incremental = true;
        // Only 2024.F3P is rewritten and only 2025.F3P is new, while ACNT.A3P stays untouched, so
        // the incremental archive must hold just those two files.
        dir.File("data/J/2024.F3P", "changed");
        dir.File("data/J/2025.F3P");
        var inc = ArchiveRunner.Run(entry);

        Assert.EndsWith("-inc.zip", inc.ArchivePath);
        Assert.Equal(["J/2024.F3P", "J/2025.F3P"], Entries(inc.ArchivePath));
        // A third run with nothing changed produces no archive and answers with this message
        // instead.
        Assert.Equal("без изменений", ArchiveRunner.Run(entry).Message);
    }

    [Fact]
    public void IncludesAndExcludesSelectTheFiles()
    {
        using var dir = new TempDir();
        var entry = new BaseEntry
        {
            Name = "Base", DataDir = dir.Path("data"),
            Archive = new ArchiveOptions { DestDir = dir.Path("arc"), Includes = ["*.F3P", "RPT"], Excludes = ["*.OLD"] },
        };
        dir.File("data/ACNT.A3P");
        dir.File("data/J/2024.F3P");
        dir.File("data/RPT/A.RPT");
        dir.File("data/RPT/A.OLD");

        var result = ArchiveRunner.Run(entry);

        Assert.Equal(["J/2024.F3P", "RPT/A.RPT"], Entries(result.ArchivePath));
    }

    [Fact]
    public void ScheduleIsDueAtTheTimeAfterThePeriod()
    {
        // The last archive ran at 03:00 local time on 1 May and the period is 2 days, so the next
        // run falls due at 03:00 on 3 May. One minute earlier is not due, and the evening of 2 May
        // is not due either.
        var options = new ArchiveOptions { Enabled = true, DestDir = "arc", PeriodDays = 2, TimeOfDay = "03:00",
            LastArchiveUtc = new DateTime(2024, 5, 1, 3, 0, 0, DateTimeKind.Local).ToUniversalTime() };
        Assert.False(ArchiveRunner.IsDue(options, new DateTime(2024, 5, 3, 2, 59, 0)));
        Assert.True(ArchiveRunner.IsDue(options, new DateTime(2024, 5, 3, 3, 0, 0)));
        Assert.False(ArchiveRunner.IsDue(options, new DateTime(2024, 5, 2, 23, 0, 0)));
    }
}
