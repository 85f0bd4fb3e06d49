using System.Diagnostics;
using Milezo.Core;
using Milezo.Core.Box;
using Milezo.Core.Journal;
using Milezo.Core.Trees;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Программа сервера как процесс (коды выхода: 1 — опции, 3 — база занята, 4 — лицензия отвергнута),
/// формат файла статуса и автоматические команды по таймеру.
/// </summary>
[Collection("Server")]
public sealed class ServerProgramTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "h4-program-" + Guid.NewGuid().ToString("N"));

    public ServerProgramTests() => Directory.CreateDirectory(Path.Combine(_root, "base"));

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    static (int Code, string Output) RunServer(string exeDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(exeDir, "MilezoServer.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        return (p.ExitCode, output + err.Result);
    }

    [Fact]
    public void Bad_option_value_exits_1_with_usage()
    {
        var (code, output) = RunServer(AppContext.BaseDirectory, Path.Combine(_root, "base"), Path.Combine(_root, "box"), "--idle-exit-min", "0");
        Assert.Equal(1, code);
        Assert.Contains("--idle-exit-min", output);
    }

    [Fact]
    public void Second_server_on_the_same_base_exits_3()
    {
        Assert.True(ServerLock.TryAcquire(Path.Combine(_root, "base"), out var held));
        using (held)
            Assert.Equal(3, RunServer(AppContext.BaseDirectory, Path.Combine(_root, "base"), Path.Combine(_root, "box")).Code);
    }

    [Fact]
    public void Licence_file_that_cannot_be_verified_exits_4_with_the_machine_code()
    {
        string exeDir = Path.Combine(_root, "exe");
        Directory.CreateDirectory(exeDir);
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            if (f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("MilezoServer."))
                File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(exeDir, "MilezoServer.lic"), "licence");
        var (code, output) = RunServer(exeDir, Path.Combine(_root, "base"), Path.Combine(_root, "box"));
        Assert.Equal(4, code);
        Assert.Contains("Код компьютера: " + Milezo.Core.Diag.ServerLicense.MachineCode(), output);
    }

    [Fact]
    public void Status_file_is_replaced_whole_with_key_value_lines()
    {
        string path = StatusFile.PathFor(_root);
        StatusFile.Write(path, new Dictionary<string, string> { ["state"] = "loading", ["label"] = "Пример" });
        StatusFile.Write(path, new Dictionary<string, string> { ["state"] = "down" });
        Assert.Equal("state=down\r\n", File.ReadAllText(path, System.Text.Encoding.UTF8));
        Assert.Equal(Path.Combine(_root, "_STATUS_.MILEZO"), path);
    }

    [Fact]
    public void Timer_command_drops_its_request_into_the_box()
    {
        string dataDir = Path.Combine(ServerEngineTests.RepoRoot(), "example", "base");
        string work = Path.Combine(_root, "base");
        foreach (string f in Directory.GetFiles(dataDir)) File.Copy(f, Path.Combine(work, Path.GetFileName(f)));
        File.WriteAllBytes(Path.Combine(work, "NIGHT.TMR"), MilezoEncoding.Cp866.GetBytes("60\r\nIVANOV·1111··Q\r\n"));
        var rights = RightsTable.Load(Path.Combine(work, "_RIGHTS_.MILEZO"));
        var d = new SimpleDirectives(work, rights, clock: ServerClock.System);
        string box = Path.Combine(_root, "box");
        Directory.CreateDirectory(box);
        d.StartAutomaticTimerCommands(box);
        d.ProcessTimers(false);
        Assert.False(File.Exists(Path.Combine(box, "NIGHT.IN")));   // 60 минут ещё не прошли
        d.ProcessTimers(true);
        Assert.Equal("IVANOV·1111··Q\r\n", MilezoEncoding.Cp866.GetString(File.ReadAllBytes(Path.Combine(box, "NIGHT.IN"))));
    }
}
