// Stand-in for System.ServiceProcess.ServiceController, ServiceControllerStatus and
// System.ServiceProcess.TimeoutException (System.ServiceProcess.dll), whose Mono version throws
// NotImplementedException. Compiled into the manager only off Windows. It drives the stand-in of
// Windows' service manager, the sc.exe script first on PATH (stubs/sc.exe), as the real class drives
// the service manager: query, start, stop; the display name comes from the service's registry key.
using System.Diagnostics;
using Microsoft.Win32;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message) { }
}

public class ServiceController : IDisposable
{
    public ServiceController(string name) => ServiceName = name;

    public string ServiceName { get; }

    public ServiceControllerStatus Status => (ServiceControllerStatus)Query();

    public string DisplayName
    {
        get
        {
            // The service's key is what sc query looks up too; a missing service fails like the real class.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName)
                ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            return key.GetValue("DisplayName") as string ?? ServiceName;
        }
    }

    public void Start() => Sc("start");

    public void Stop() => Sc("stop");

    public void Refresh() { }

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"Служба {ServiceName} не перешла в состояние {desired} за {timeout}.");
            Threading.Thread.Sleep(250);
        }
    }

    public void Dispose() { }

    // "STATE : 4  RUNNING" in the output of sc query; a missing service fails like the real class.
    private int Query()
    {
        var output = Sc("query");
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Split(new[] { ':' }, 2);
            if (parts.Length == 2 && parts[0].Trim() == "STATE")
                return int.Parse(parts[1].Trim().Split(' ')[0]);
        }
        throw new InvalidOperationException($"sc query {ServiceName}: {output}");
    }

    private string Sc(string command)
    {
        var info = new ProcessStartInfo("sc.exe", command + " \"" + ServiceName + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Cannot {command} service {ServiceName} on computer '.'. {output.Trim()}");
        return output;
    }
}
