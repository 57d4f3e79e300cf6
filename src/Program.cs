/*
 * Runs either as the Windows service host or as the interactive installer, depending on whether a
 * --service argument is present. The installer relaunches itself elevated when it is not an
 * administrator. On first run it signs in and registers with the site API, then saves the returned
 * identity encrypted with machine-scope DPAPI in a file whose ACL allows only SYSTEM and the
 * Administrators. It then prints any differing version from the update manifest, copies itself
 * into Program Files, creates or reconfigures the SysaNia service through sc.exe and starts it.
 * AgentIdentity also uses ReadConfig and ClearConfig.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace SysaNia;

internal static class Program
{
    /// <summary>
    /// PELDERIX_API_URL overrides the base address; Register resolves relative paths such as
    /// /api/auth/login against it.
    /// </summary>
    internal static readonly string ApiUrl = Environment.GetEnvironmentVariable("PELDERIX_API_URL") ?? "https://api.example";
    /// <summary>
    /// CommonApplicationData keeps the identity machine-wide rather than per-user, in line with the
    /// LocalMachine protection scope used for it.
    /// </summary>
    static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PELDERIX", "Agent");
    static readonly string ConfigPath = Path.Combine(DataDirectory, "agent.json");
    /// <summary>
    /// InstallService copies the running executable here unless it already runs from this path, and
    /// the service's binPath always points at this copy.
    /// </summary>
    static readonly string InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PELDERIX");
    static readonly string InstalledAgentPath = Path.Combine(InstallDirectory, "SysaNia.exe");

    public static async Task Main(string[] args)
    {
        // InstallService registers the service with a --service argument, so the service manager
        // lands here: no prompts, only the host running AgentWorker until the service stops.
        if (args.Contains("--service", StringComparer.OrdinalIgnoreCase))
        {
            await Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => options.ServiceName = "PELDERIX Agent")
                .ConfigureServices(services => services.AddHostedService<AgentWorker>())
                .Build()
                .RunAsync();
            return;
        }

        // Enrolling writes under ProgramData and Program Files and registers a service. A
        // non-administrator run therefore relaunches itself through the UAC runas verb and exits.
        // The elevated copy starts Main again without this run's arguments.
        if (!IsAdministrator())
        {
            Console.WriteLine("PELDERIX Agent Setup needs administrator approval to install the Windows service.");
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            return;
        }

        Directory.CreateDirectory(DataDirectory);
        // ReadConfig throws for an unreadable stored identity rather than returning null, so only
        // an absent file leads to the enrollment prompts.
        var config = await ReadConfig();
        if (config is null)
        {
            Console.Write("PELDERIX account email: ");
            // ReadLine gives null at end of input, which becomes an empty email that is still sent
            // to the sign-in call.
            var email = Console.ReadLine()?.Trim() ?? "";
            Console.Write("PELDERIX account password: ");
            var password = ReadPassword();
            Console.WriteLine();
            config = await Register(email, password);
            await WriteConfig(config);
            Console.WriteLine($"PELDERIX Agent connected. Your unique agent ID is: {config.AgentId}");
            Console.WriteLine("The device is now visible in Devices & PELDERIX Agents.");
        }
        else
        {
            Console.WriteLine($"PELDERIX Agent is already enrolled: {config.AgentId}");
        }

        // The update check only prints a notice; installation goes on whatever it finds or fails
        // to find.
        await CheckForUpdate();
        await InstallService();
        Console.WriteLine("Installation complete. PELDERIX Agent is running as a Windows service.");
    }

    /// <summary>
    /// Fetches the JSON manifest from PELDERIX_UPDATE_URL or the default address and compares its
    /// Version to this build's 1.2.0 as a string. Any other value, e.g. 1.3.0, prints a notice.
    /// platform equal to "Windows" picks WindowsUrl, and every other value picks LinuxUrl. Any
    /// network, JSON or console error is swallowed, so the check never stops the caller.
    /// </summary>
    internal static async Task CheckForUpdate(string platform)
    {
        try
        {
            using var client = new HttpClient();
            var manifest = await client.GetFromJsonAsync<UpdateManifest>(Environment.GetEnvironmentVariable("PELDERIX_UPDATE_URL") ?? "https://downloads.example/agent-version.json");
            if (manifest?.Version != null && manifest.Version != "1.2.0") Console.WriteLine($"A PELDERIX Agent update ({manifest.Version}) is available. Download: {(platform == "Windows" ? manifest.WindowsUrl : manifest.LinuxUrl)}");
        }
        catch { }
    }
    private static Task CheckForUpdate() => CheckForUpdate("Windows");

    /// <summary>
    /// Returns null when the file is absent. A file that fails decryption throws
    /// CryptographicException, and bytes that are not config JSON throw JsonException;
    /// AgentIdentity.LoadAsync turns both into AgentConfigUnavailableException.
    /// </summary>
    internal static async Task<AgentConfig?> ReadConfig()
    {
        if (!File.Exists(ConfigPath)) return null;
        // Uses the same default serializer options as WriteConfig, so the PascalCase property
        // names written there round-trip.
        return JsonSerializer.Deserialize<AgentConfig>(ProtectedData.Unprotect(await File.ReadAllBytesAsync(ConfigPath), null, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Serializes the config, encrypts it with machine-scope DPAPI and writes it through a
    /// FileSecurity built from scratch, giving full control to LocalSystem and the Administrators
    /// group and no allow entry to any other account.
    /// </summary>
    internal static async Task WriteConfig(AgentConfig config)
    {
        Directory.CreateDirectory(DataDirectory);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(config), null, DataProtectionScope.LocalMachine);
        var security = new FileSecurity();
        // true blocks inheritance from the folder, and false discards the inherited entries
        // instead of copying them, so only the two rules added below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
        // FileMode.Create truncates an existing file, so enrolling again overwrites the previous
        // identity; FileShare.None keeps other handles out during the write.
        await using var file = new FileInfo(ConfigPath).Create(FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security);
        await file.WriteAsync(bytes);
    }

    /// <summary>
    /// Any error from the delete is swallowed and the token is not taken, so this always returns an
    /// already completed task.
    /// </summary>
    internal static Task ClearConfig()
    {
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs in, takes the bearer token, asks the remaining enrollment questions, then posts the
    /// registration with that token. Either failed call throws HttpRequestException before Main
    /// writes anything, so a failed enrollment leaves no config file.
    /// </summary>
    static async Task<AgentConfig> Register(string email, string password)
    {
        using var client = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        var login = await client.PostAsJsonAsync("/api/auth/login", new { email, password });
        await EnsureSuccess(login, "Sign-in");
        var auth = await login.Content.ReadFromJsonAsync<LoginResponse>() ?? throw new InvalidOperationException("The login response was empty.");
        var machineId = GetMachineId();
        Console.Write("Device pairing code (optional): ");
        // These prompts come only after a successful sign-in, so wrong credentials fail before any
        // question is asked.
        var pairing = Console.ReadLine()?.Trim();
        Console.Write("Select network type: 1) Standard infrastructure  2) Fibre ISP network [1]: ");
        var networkChoice = Console.ReadLine()?.Trim();
        // Only "2", or "fiber_isp" in any letter case, gives fiber_isp; a blank answer, "1", "3"
        // or anything else gives standard.
        var networkType = networkChoice == "2" || string.Equals(networkChoice, "fiber_isp", StringComparison.OrdinalIgnoreCase) ? "fiber_isp" : "standard";
        Console.Write("Fibre centre/location (optional): ");
        var fibreLocation = Console.ReadLine()?.Trim();

        // The header is set only after login, so the sign-in request carries no Authorization
        // header.
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", auth.Token);
        var registration = await client.PostAsJsonAsync("/api/agents/register", new
        {
            hostname = Environment.MachineName,
            os_name = Environment.OSVersion.VersionString.Contains("Server", StringComparison.OrdinalIgnoreCase) ? "Windows Server" : "Windows",
            agent_version = "1.2.0",
            fingerprint = machineId,
            device_id = "win-" + machineId[..Math.Min(12, machineId.Length)],
            pairing_code = string.IsNullOrWhiteSpace(pairing) ? null : pairing,
            network_type = networkType,
            fibre_centre_location = string.IsNullOrWhiteSpace(fibreLocation) ? null : fibreLocation
        });
        await EnsureSuccess(registration, "Agent registration");
        var enrolled = await registration.Content.ReadFromJsonAsync<RegistrationResponse>() ?? throw new InvalidOperationException("The registration response was empty.");
        // Prefers the device id the server returns and falls back to the one proposed above; the
        // interval falls back to 30 seconds when the response omits it.
        var finalDeviceId = enrolled.DeviceId ?? "win-" + machineId[..Math.Min(12, machineId.Length)];
        return new AgentConfig(enrolled.AgentId, enrolled.Token, enrolled.Certificate, finalDeviceId, enrolled.IntervalSeconds ?? 30);
    }

    /// <summary>
    /// The exception message carries the operation, numeric status and raw response body, e.g.
    /// "Sign-in failed (401): {...}".
    /// </summary>
    static async Task EnsureSuccess(HttpResponseMessage response, string operation)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException($"{operation} failed ({(int)response.StatusCode}): {body}");
    }

    /// <summary>
    /// Reads the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography with dashes removed.
    /// When the key or value is missing, it uses the machine name and processor count instead, e.g.
    /// HOST-8.
    /// </summary>
    static string GetMachineId()
    {
        using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
        return key?.GetValue("MachineGuid")?.ToString()?.Replace("-", "") ?? (Environment.MachineName + "-" + Environment.ProcessorCount);
    }

    /// <summary>
    /// Reads keys without echo until Enter. Backspace removes the last character and does nothing
    /// on an empty entry, and other control keys such as Tab or Escape are dropped.
    /// </summary>
    static string ReadPassword()
    {
        var chars = new List<char>();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) return new string(chars.ToArray());
            if (key.Key == ConsoleKey.Backspace && chars.Count > 0) chars.RemoveAt(chars.Count - 1);
            else if (!char.IsControl(key.KeyChar)) chars.Add(key.KeyChar);
        }
    }

    static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Copies the running executable into Program Files unless it already runs from there. It then
    /// creates the SysaNia service, or repoints an existing one, with the --service argument and
    /// automatic start, sets its description and starts it.
    /// </summary>
    static async Task InstallService()
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Could not determine the installer location.");
        Directory.CreateDirectory(InstallDirectory);
        // Full paths are compared case-insensitively, as on Windows, so the installed copy running
        // the installer again skips the copy step.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(InstalledAgentPath), StringComparison.OrdinalIgnoreCase))
        {
            // A running service holds the installed executable open, so it is stopped first and
            // awaited, and the wait throws if it has not stopped within 30 seconds. sc stop exits
            // nonzero when the service is absent or already stopped, and then there is no wait.
            if (await RunSc("stop", "SysaNia") == 0) using (var service = new ServiceController("SysaNia")) service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            File.Copy(source, InstalledAgentPath, true);
        }

        // The path is quoted because the Program Files folder name contains a space. sc.exe
        // expects "binPath=" and its value as separate arguments, which ArgumentList passes
        // intact.
        var binPath = $"\"{InstalledAgentPath}\" --service";
        var exists = await RunSc("query", "SysaNia") == 0;
        // sc create fails for a name that already exists, so an existing service is reconfigured
        // instead; this is how a rerun points the service back at the installed copy.
        var create = exists
            ? await RunSc("config", "SysaNia", "binPath=", binPath, "start=", "auto")
            : await RunSc("create", "SysaNia", "binPath=", binPath, "start=", "auto", "DisplayName=", "PELDERIX Agent");
        // Only the create or config exit code is checked; the exit codes of the description and
        // start calls are not.
        if (create != 0) throw new InvalidOperationException("Windows could not create the SysaNia service.");
        await RunSc("description", "SysaNia", "PELDERIX endpoint monitoring and approved remediation service.");
        await RunSc("start", "SysaNia");
    }

    /// <summary>
    /// Starts sc.exe without a window, passing each argument separately, and returns its exit code,
    /// where 0 means success.
    /// </summary>
    static async Task<int> RunSc(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start Windows Service Control.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}

/// <summary>
/// The identity stored by WriteConfig; record equality lets a value read back be compared whole
/// with the one written.
/// </summary>
internal sealed record AgentConfig(string AgentId, string Token, string Certificate, string DeviceId, int IntervalSeconds = 30);
/// <summary>
/// Read with System.Net.Http.Json's web defaults, which match property names case-insensitively, so
/// JSON "token" binds without attributes.
/// </summary>
internal sealed record LoginResponse(string Token);
/// <summary>
/// Maps the register endpoint's snake_case fields; DeviceId and IntervalSeconds are nullable so
/// that Register can detect and fill in their absence.
/// </summary>
internal sealed record RegistrationResponse([property: JsonPropertyName("agent_id")] string AgentId, [property: JsonPropertyName("token")] string Token, [property: JsonPropertyName("certificate")] string Certificate, [property: JsonPropertyName("device_id")] string? DeviceId, [property: JsonPropertyName("interval_seconds")] int? IntervalSeconds);
/// <summary>
/// Also bound with web defaults, so manifest keys such as version and windowsUrl match these
/// properties.
/// </summary>
internal sealed record UpdateManifest(string Version, string WindowsUrl, string LinuxUrl);

internal sealed class DeviceDeletedException(string message) : Exception(message);
