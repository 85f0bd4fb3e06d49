/*
 * Tests for ServiceBaseMap and ServiceControl.CommandLine. They check that a service command line
 * built for a base parses back to the same exe and data folder, even with a space in the path, and
 * that services sharing a data folder are found. The hibernation flag is expected only for the
 * MilezoServer exe.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class ServiceBaseMapTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "map test");

    [Fact]
    public void ServiceCommandLineReadsBackAsItsExeAndBase()
    {
        var entry = new BaseEntry
        {
            Name = "A", DataDir = Path.Combine(Root, "data") + Path.DirectorySeparatorChar, BoxDir = Path.Combine(Root, "box"),
            ServerExe = Path.Combine(Root, "srv", "MilezoServer.exe"),
            Standby = new StandbyOptions { Enabled = true, IdleTimeoutMin = 7 },
        };
        var line = ServiceControl.CommandLine(entry);
        // The standby option adds the idle-exit argument with the timeout in minutes, 7 here.
        Assert.EndsWith(" --idle-exit-min 7", line);
        var (exe, dataDir) = ServiceBaseMap.ParseImage(line);
        Assert.Equal(ServiceBaseMap.Normalize(entry.ServerExe), exe);
        Assert.Equal(Path.Combine(Root, "data"), dataDir);

        entry.ServerExe = Path.Combine(Root, "srv", "OtherServer.exe"); // hibernation needs MilezoServer
        Assert.DoesNotContain("--idle-exit-min", ServiceControl.CommandLine(entry));
    }

    [Fact]
    public void OtherServicesOnTheSameBaseExcludeItsOwn()
    {
        var data = Path.Combine(Root, "data");
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["MilezoServer-NA"] = data,
            ["MilezoServer-SB"] = data + Path.DirectorySeparatorChar,
            ["MilezoServer"] = Path.Combine(Root, "data2"),
        };
        // NA and SB point at the same folder, one with a trailing separator, so they count as one
        // base; MilezoServer points elsewhere. The base's own service is excluded even though its
        // name is given in a different case.
        Assert.Equal(["MilezoServer-SB"], ServiceBaseMap.OtherServicesFor(data, "milezoserver-na", map));
        // An empty own name excludes nothing, so both services on the folder are returned.
        Assert.Equal(["MilezoServer-NA", "MilezoServer-SB"], ServiceBaseMap.OtherServicesFor(data, "", map));
    }
}
