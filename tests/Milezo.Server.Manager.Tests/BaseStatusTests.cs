/*
 * Tests for BaseStatus.Read. It parses the server's _STATUS_.MILEZO file of key=value lines into
 * typed fields, and it judges freshness from server_time. The tests cover good values, malformed
 * values and a missing file.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class BaseStatusTests
{
    [Fact]
    public void ReadsTheServersStatusFile()
    {
        using var dir = new TempDir();
        var now = DateTime.Now;
        dir.File("_STATUS_.MILEZO", string.Join("\n",
            "state=serving",
            "server_time=" + now.ToString("yyyy-MM-ddTHH:mm:ss"),
            "start_time=2024-03-01T08:00:00",
            "requests_total=17",
            "rebuilding=1",
            "rebuild_month=4",
            "label=Фирма=1",
            "last_rebuild_ms=12345",
            "ops=1,x,3",
            "facts_flags=101",
            "uc2=5,6",
            "la0.3=800|Новая|операция",
            "la.1=900|нет позиции",
            "garbage line",
            "license=demo",
            "demo_left_sec=61"));

        // The unrecognised "garbage line" is skipped, and every other key is still parsed.
        var st = BaseStatus.Read(dir.Root);

        Assert.Equal("serving", st.State);
        Assert.True(st.IsFresh);
        Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), st.StartTime);
        Assert.Equal(17, st.RequestsTotal);
        Assert.True(st.Rebuilding);
        Assert.Equal(4, st.RebuildMonth);
        Assert.Equal("Фирма=1", st.Label);
        Assert.Equal(12345, st.LastRebuildMs);
        Assert.Equal([1L, 0L, 3L], st.OpsCounts);
        Assert.Equal([true, false, true], st.FactsFlags);
        Assert.Equal(3, st.UserCounts.Count);
        Assert.Empty(st.UserCounts[0]);
        Assert.Equal([5L, 6L], st.UserCounts[2]);
        Assert.Equal([(0, 3, 800L, "Новая|операция")], st.LastActivities);
        Assert.Equal(("demo", 61L), (st.License, st.DemoLeftSec));
    }

    [Fact]
    public void MissingOrOldStatusIsNotFresh()
    {
        using var dir = new TempDir();
        // With no status file the state is null, not an exception.
        Assert.Null(BaseStatus.Read(dir.Root).State);
        dir.File("_STATUS_.MILEZO", "state=serving\nserver_time=" + DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss"));
        Assert.False(BaseStatus.Read(dir.Root).IsFresh);
    }
}
