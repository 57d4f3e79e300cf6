/*
 * Test helpers that point the agent at this machine and drive it. A module initializer sets the
 * agent's environment variables before any test runs, so the agent talks to a local site process
 * on a free loopback port and finds its service-control commands in the stubs folder. Reflection
 * helpers reach the private members of Program and AgentWorker. Other helpers feed console input,
 * capture console output, poll until a condition holds, and remove leftover state. Tests run one
 * at a time because they share the console, the environment and the service state folder.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SysaNia.Tests;

// Points the program at this machine before Program is first touched, starts the site stand-in, and reaches the program's private members.
internal static class Stands
{
    internal const string Email = "ann@example.com", Password = "secret";
    /// <summary>
    /// Walks upward from the test output folder, one parent at a time, until it reaches a folder
    /// that contains "stubs".
    /// </summary>
    internal static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The port is chosen once per test run, so the environment variables and StartSite always use
    /// the same address.
    /// </summary>
    internal static readonly string Url = $"http://127.0.0.1:{FreePort()}";
    /// <summary>
    /// Including the process id gives each test run its own service state folder.
    /// </summary>
    internal static readonly string ScmState = Path.Combine(Path.GetTempPath(), $"sysania-tests-scm-{Environment.ProcessId}");
    internal static readonly HttpClient Http = new();

    [ModuleInitializer]
    internal static void PointAtThisMachine()
    {
        Environment.SetEnvironmentVariable("PELDERIX_API_URL", Url);
        Environment.SetEnvironmentVariable("PELDERIX_UPDATE_URL", Url + "/agent-version.json");
        Environment.SetEnvironmentVariable("PELDERIX_PING_HOST", "127.0.0.1");
        // Prepending stubs/windows means a bare "sc.exe" resolves to the stub in that folder
        // first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SCM_STATE", ScmState);
    }

    internal static string ConfigPath => (string)typeof(Program).GetField("ConfigPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    internal static string BufferDirectory => (string)typeof(AgentWorker).GetField("BufferDirectory", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    internal static T Call<T>(Type type, object? target, string name, params object[] arguments)
    {
        var method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!;
        // For a generic method, the type argument comes from the runtime type of the first
        // argument; for example, passing a string binds T to String.
        return (T)(method.IsGenericMethodDefinition ? method.MakeGenericMethod(arguments[0].GetType()) : method).Invoke(target, arguments)!;
    }

    internal static Task<AgentConfig> Register(string answers, string password = Password)
    {
        // Register reads its interactive answers from Console.In, so the answers string holds one
        // reply per line.
        Console.SetIn(new StringReader(answers));
        return Call<Task<AgentConfig>>(typeof(Program), null, "Register", Email, password);
    }

    internal static async Task<string> Output(Func<Task> run)
    {
        // The finally block restores the original writer even when the run throws, so later tests
        // still print to the real console.
        var (original, output) = (Console.Out, new StringWriter());
        Console.SetOut(output);
        try { await run(); }
        finally { Console.SetOut(original); }
        return output.ToString();
    }

    internal static async Task<JsonElement> Agent(string agentId) =>
        (await Http.GetFromJsonAsync<JsonElement[]>(Url + "/site/agents"))!.Single(a => a.GetProperty("id").GetString() == agentId);

    internal static async Task Until(Func<Task<bool>> condition, int seconds)
    {
        // The condition is checked before any delay, so a condition that is already true returns
        // at once; otherwise it is polled every 500 ms until the time limit is exceeded.
        for (var waited = Stopwatch.StartNew(); !await condition(); await Task.Delay(500))
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
    }

    internal static string Sc(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    // Leaves no identity, buffer, service or service process behind.
    internal static async Task Clean()
    {
        await Program.ClearConfig();
        if (Directory.Exists(BufferDirectory)) Directory.Delete(BufferDirectory, true);
        if (!Directory.Exists(ScmState)) return;
        // Each subfolder of ScmState is named after a stub service, and each service is stopped
        // before its state is deleted.
        foreach (var service in Directory.GetDirectories(ScmState)) Sc("stop", Path.GetFileName(service));
        Directory.Delete(ScmState, true);
    }

    internal static Process StartSite(string version = "1.3.0")
    {
        // The folder one level above the test output is the build configuration, so the site DLL
        // is loaded from the same configuration.
        var dll = Path.Combine(Root, "stubs", "pelderix-site", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "PelderixSite.dll");
        var site = Process.Start("dotnet", [dll, "--urls", Url, "--email", Email, "--password", Password, "--version", version, "--Logging:LogLevel:Default=Warning"]);
        // A refused connection counts as not ready; the call blocks for up to 30 seconds until
        // /site/agents answers successfully.
        Until(async () => { try { return (await Http.GetAsync(Url + "/site/agents")).IsSuccessStatusCode; } catch (HttpRequestException) { return false; } }, 30).Wait();
        return site;
    }

    internal static void Stop(this Process site)
    {
        // Kill(true) also ends any child processes of the site.
        site.Kill(true);
        site.WaitForExit();
    }

    private static string FindRoot(string folder) => Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free port; the listener is disposed on return,
        // which releases the port for the site.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }
}
