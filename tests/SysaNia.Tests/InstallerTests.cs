/*
 * Drives Program's installer path against a site started by StartSite and checks what the site
 * recorded. It covers typed answers reaching the registration as typed, and a stored identity that
 * is encrypted, owner-only and reads back equal. It also covers a wrong password failing at
 * sign-in, and the mapping of network choices and blank answers. Further tests cover an enrolled
 * Main run that reports an update and installs the service even while the installed copy is busy,
 * and the absence of any update line for the same version or with the site stopped.
 */
using System.Text.Json;
using Xunit;
using static SysaNia.Tests.Stands;

namespace SysaNia.Tests;

public sealed class InstallerTests : IDisposable
{
    public void Dispose() => Clean().Wait();

    [Fact]
    public async Task EnrollsWithTheTypedAnswersAndStoresTheIdentityEncrypted()
    {
        var site = StartSite();
        try
        {
            // Answers in prompt order: pairing code, network choice 2 and a fibre location.
            var config = await Register("PAIR-42\n2\nCentre North\n");
            await Program.WriteConfig(config);
            var registration = (await Agent(config.AgentId)).GetProperty("registration");
            Assert.Equal(("PAIR-42", "fiber_isp", "Centre North", "1.2.0"), (registration.GetProperty("pairing_code").GetString(), registration.GetProperty("network_type").GetString(), registration.GetProperty("fibre_centre_location").GetString(), registration.GetProperty("agent_version").GetString()));
            // The file is not parseable as JSON, showing it holds encrypted bytes rather than the
            // serialized config.
            Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(ConfigPath)));
            // Owner read and write only, as WriteConfig's protected FileSecurity produces here.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(ConfigPath));
            Assert.Equal(config, await Program.ReadConfig());
            // Wrong credentials surface as EnsureSuccess's message with status 401.
            Assert.StartsWith("Sign-in failed (401)", (await Assert.ThrowsAsync<HttpRequestException>(() => Register("", "wrong"))).Message);
        }
        finally { site.Stop(); }
    }

    [Fact]
    public async Task NetworkTypeIsFibreOnlyForTwoOrFiberIspAndBlankAnswersAreLeftOut()
    {
        var site = StartSite();
        try
        {
            // FIBER_ISP matches case-insensitively and gives fiber_isp.
            var fibre = (await Agent((await Register("\nFIBER_ISP\n\n")).AgentId)).GetProperty("registration");
            // Whitespace-only pairing and location answers become null, and "3" falls through to
            // standard.
            var standard = (await Agent((await Register(" \n3\n \n")).AgentId)).GetProperty("registration");
            Assert.Equal(("fiber_isp", "standard"), (fibre.GetProperty("network_type").GetString(), standard.GetProperty("network_type").GetString()));
            Assert.Equal(JsonValueKind.Null, standard.GetProperty("pairing_code").ValueKind);
            Assert.Equal(JsonValueKind.Null, standard.GetProperty("fibre_centre_location").ValueKind);
        }
        finally { site.Stop(); }
    }

    [Fact]
    public async Task AlreadyEnrolledChecksForAnUpdateAndInstallsTheService()
    {
        // The manifest serves 1.3.0, which differs from this build's 1.2.0, so an update line is
        // expected.
        var site = StartSite("1.3.0");
        try
        {
            await Program.WriteConfig(new AgentConfig("agent-7", "key", "certificate", "win-7"));
            // No --service argument and an identity already stored, so Main skips the prompts and
            // goes straight to the update check and service install.
            var output = await Output(() => Program.Main([]));
            Assert.Contains("PELDERIX Agent is already enrolled: agent-7", output);
            Assert.Contains($"A PELDERIX Agent update (1.3.0) is available. Download: {Url}/downloads/1.3.0/SysaNia-Setup.exe", output);
            Assert.Contains("Installation complete.", output);
            Assert.EndsWith("SysaNia.exe\" --service", File.ReadAllText(Path.Combine(ScmState, "SysaNia", "binPath")));

            // Run again while the installed executable is busy running as the service.
            File.Copy("/bin/sleep", "PELDERIX/SysaNia.exe", true);
            // The service now runs the copied sleep binary from the install path, so Main must
            // stop it before copying over it and then set binPath back, as the next assertions
            // check.
            Sc("config", "SysaNia", "binPath=", "PELDERIX/SysaNia.exe 300");
            Sc("start", "SysaNia");
            Assert.Contains("Installation complete.", await Output(() => Program.Main([])));
            Assert.EndsWith("SysaNia.exe\" --service", File.ReadAllText(Path.Combine(ScmState, "SysaNia", "binPath")));
        }
        finally
        {
            site.Stop();
            // Removes the install folder this test copied into.
            Directory.Delete("PELDERIX", true);
        }
    }

    [Fact]
    public async Task NoUpdateLineForTheSameVersionOrAnUnreadableManifest()
    {
        var site = StartSite("1.2.0");
        // The same version as the build prints nothing.
        try { Assert.Empty(await Output(() => Program.CheckForUpdate("Windows"))); }
        finally { site.Stop(); }
        // With the site stopped the fetch fails, and CheckForUpdate swallows the error without
        // printing.
        Assert.Empty(await Output(() => Program.CheckForUpdate("Windows")));
    }
}
