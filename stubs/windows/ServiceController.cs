// Stands in for Windows' System.ServiceProcess.ServiceController on Linux: it drives the Service Control Manager stand-in, stubs/windows/sc.exe.
namespace System.ServiceProcess;

internal sealed class ServiceController(string name) : IDisposable
{
    /// <summary>
    /// Any state but RUNNING reads as Stopped here, unlike Windows, which also reports pending and
    /// paused states.
    /// </summary>
    public ServiceControllerStatus Status => Sc("query").Contains("RUNNING") ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    public void Start() => Sc("start");

    public void Stop() => Sc("stop");

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        for (var waited = Diagnostics.Stopwatch.StartNew(); Status != desiredStatus; Thread.Sleep(200))
            if (waited.Elapsed > timeout) throw new TimeoutException($"Service {name} did not reach {desiredStatus} in time.");
    }

    public void Dispose() { }

    private string Sc(string command)
    {
        var startInfo = new Diagnostics.ProcessStartInfo("sc.exe", [command, name]) { RedirectStandardOutput = true };
        using var process = Diagnostics.Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"Cannot {command} service {name} on computer '.': {output.Trim()}");
    }
}
