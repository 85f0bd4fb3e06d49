/*
 * Tests for ServerRegistry.Reconcile. It groups bases into server installs by the exe their
 * Windows service runs, records each base's server name and normalised exe, and returns whether
 * anything changed. The service lookup is passed in as a delegate, so no real services are
 * queried.
 */
namespace Milezo.Server.Manager.Tests;

public sealed class ServerRegistryTests
{
    private static readonly string Manager = Path.Combine(Path.GetTempPath(), "manager");
    private static readonly string OtherExe = Path.Combine(Path.GetTempPath(), "srv2", "MilezoServer.exe");

    [Fact]
    public void ReconcileBindsBasesByTheirServiceExe()
    {
        var servers = new List<ServerInstall>();
        var a = new BaseEntry { Name = "A", ServiceSuffix = "A" };
        var b = new BaseEntry { Name = "B", ServiceSuffix = "B" };
        var c = new BaseEntry { Name = "C", ServiceSuffix = "C" };
        // Stands in for the service-configuration query. The service for C reports no exe, and the
        // A and B services both point at the srv2 exe.
        string? ServiceExe(string service) => service == "MilezoServer-C" ? null : OtherExe;

        // The first call fills the empty server list, so it reports a change. The identical second
        // call below reports none.
        Assert.True(ServerRegistry.Reconcile(servers, [a, b, c], Manager, ServiceExe));

        // A и B — на одном exe службы: одна запись «srv2»; у C службы нет — сервер в папке менеджера.
        Assert.Equal(["srv2", ServerRegistry.ManagerFolderName], servers.Select(s => s.Name));
        Assert.Equal(("srv2", "srv2", ServerRegistry.ManagerFolderName), (a.Server, b.Server, c.Server));
        Assert.Equal(ServiceBaseMap.Normalize(OtherExe), b.ServerExe);
        Assert.Equal(ServiceBaseMap.Normalize(Path.Combine(Manager, "MilezoServer.exe")), c.ServerExe);
        Assert.False(ServerRegistry.Reconcile(servers, [a, b, c], Manager, ServiceExe));
    }

    [Fact]
    public void BoundBaseFollowsItsServersExe()
    {
        var server = new ServerInstall { Name = "main", Exe = OtherExe };
        // The base refers to the server as "MAIN" while the install is "main", so the match
        // ignores case. The base's stored exe is then made stale by moving the server to srv3.
        var entry = new BaseEntry { Name = "A", Server = "MAIN", ServerExe = OtherExe };
        server.Exe = Path.Combine(Path.GetTempPath(), "srv3", "MilezoServer.exe");

        // The service lookup still returns the old exe, yet the bound base takes its server's new
        // exe. A base that already has a server follows that server, not its service.
        Assert.True(ServerRegistry.Reconcile([server], [entry], Manager, _ => OtherExe));

        Assert.Equal("MAIN", entry.Server);
        Assert.Equal(ServiceBaseMap.Normalize(server.Exe), entry.ServerExe);
    }
}
