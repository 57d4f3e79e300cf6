/*
 * Loads the agent's stored identity and reports a missing or unreadable one as
 * AgentConfigUnavailableException, keeping a decryption or JSON error as its inner exception.
 * LoadOrReregisterAsync keeps retrying LoadAsync. When the stored identity is unreadable, it
 * deletes the file through Program.ClearConfig. When nothing is stored, it waits in 30-second
 * steps until an identity appears or the token is cancelled.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SysaNia;

internal static class AgentIdentity
{
    public static async Task<AgentConfig> LoadAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try { return await Program.ReadConfig() ?? throw new AgentConfigUnavailableException("No PELDERIX Agent identity is stored yet. Run the PELDERIX Agent installer to enroll this device."); }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { throw new AgentConfigUnavailableException("The stored PELDERIX Agent identity could not be read.", ex); }
    }

    public static Task ReregisterAsync(CancellationToken ct) => Program.ClearConfig();

    public static async Task<AgentConfig> LoadOrReregisterAsync(CancellationToken ct)
    {
        while (true)
        {
            try { return await LoadAsync(ct); }
            catch (AgentConfigUnavailableException ex) when (ex.InnerException is not null) { await ReregisterAsync(ct); }
            catch (AgentConfigUnavailableException) { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
        }
    }
}

internal sealed class AgentConfigUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
