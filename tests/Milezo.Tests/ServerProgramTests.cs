/*
 * Starts the built MilezoServer.dll as a separate dotnet process and checks its exit code and
 * console output for a bad option, an already locked base and an unverifiable licence file. The
 * last test runs the timer commands in-process: a .TMR file in the data directory yields a request
 * file in the box.
 */
using System.Diagnostics;
using Milezo.Core;
using Milezo.Core.Journal;
using Milezo.Server;
using Xunit;

namespace Milezo.Tests;

/// <summary>
/// Программа сервера как процесс (коды выхода: 1 — опции, 3 — база занята, 4 — лицензия отвергнута),
/// и автоматические команды по таймеру.
/// </summary>
[Collection("Server")]
public sealed class ServerProgramTests : ExampleBase
{
    static (int Code, string Output) RunServer(string exeDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(exeDir, "MilezoServer.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is drained asynchronously while standard output is read to its end, so
        // neither redirected pipe can fill up and block the child. The two texts are then joined
        // for the checks.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        return (p.ExitCode, output + err.Result);
    }

    [Fact]
    public void Bad_option_value_exits_1_with_usage()
    {
        var (code, output) = RunServer(AppContext.BaseDirectory, DataDir, BoxDir, "--idle-exit-min", "0");
        Assert.Equal(1, code);
        Assert.Contains("--idle-exit-min", output);
    }

    [Fact]
    public void Second_server_on_the_same_base_exits_3()
    {
        // The lock stays held in this process until the using block ends, so the child finds the
        // base busy.
        Assert.True(ServerLock.TryAcquire(DataDir, out var held));
        using (held)
            Assert.Equal(3, RunServer(AppContext.BaseDirectory, DataDir, BoxDir).Code);
    }

    [Fact]
    public void Licence_file_that_cannot_be_verified_exits_4_with_the_machine_code()
    {
        string exeDir = Path.Combine(Root, "exe");
        // The server files are copied into a directory of their own, so that a licence file can
        // sit beside them.
        Directory.CreateDirectory(exeDir);
        foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
            if (f.EndsWith(".dll") || Path.GetFileName(f).StartsWith("MilezoServer."))
                File.Copy(f, Path.Combine(exeDir, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(exeDir, "MilezoServer.lic"), "licence");
        var (code, output) = RunServer(exeDir, DataDir, BoxDir);
        Assert.Equal(4, code);
        Assert.Contains("Код компьютера: " + Milezo.Core.Diag.ServerLicense.MachineCode(), output);
    }

    [Fact]
    public void Timer_command_drops_its_request_into_the_box()
    {
        File.WriteAllBytes(Path.Combine(DataDir, "NIGHT.TMR"), Cp866("60\r\nIVANOV·1111··Q\r\n"));
        var d = Load(ServerClock.System);
        d.StartAutomaticTimerCommands(BoxDir);
        // With false the timer command is not yet due. With true its request line is written to
        // NIGHT.IN, which is named after the .TMR file.
        d.ProcessTimers(false);
        Assert.False(File.Exists(Path.Combine(BoxDir, "NIGHT.IN")));   // 60 минут ещё не прошли
        d.ProcessTimers(true);
        Assert.Equal("IVANOV·1111··Q\r\n", MilezoEncoding.Cp866.GetString(File.ReadAllBytes(Path.Combine(BoxDir, "NIGHT.IN"))));
    }
}
