/*
 * Tests AgentIdentity against the real config store. With nothing stored, LoadAsync reports the
 * identity as unavailable. When a stored identity has one flipped bit, LoadAsync reports it with
 * an inner cause, and LoadOrReregisterAsync deletes it and then waits until its two-second token
 * cancels. Each test ends with Stands.Clean.
 */
using Xunit;

namespace SysaNia.Tests;

public sealed class AgentIdentityTests : IDisposable
{
    public void Dispose() => Stands.Clean().Wait();

    [Fact]
    public async Task LoadAsyncThrowsWhenNothingIsStored()
    {
        await Program.ClearConfig();
        await Assert.ThrowsAsync<AgentConfigUnavailableException>(() => AgentIdentity.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AnIdentityThatCannotBeReadIsClearedAndThenAwaited()
    {
        await Program.WriteConfig(new AgentConfig("agent-1", "key", "certificate", "win-1"));
        var stored = await File.ReadAllBytesAsync(Stands.ConfigPath);
        // Changing one bit of the last byte makes Unprotect reject the data with a
        // CryptographicException, the unreadable case.
        stored[^1] ^= 1;
        await File.WriteAllBytesAsync(Stands.ConfigPath, stored);
        Assert.NotNull((await Assert.ThrowsAsync<AgentConfigUnavailableException>(() => AgentIdentity.LoadAsync(CancellationToken.None))).InnerException);
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // The loop clears the file on its first pass and then sits in its 30-second wait, so only
        // cancellation ends it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AgentIdentity.LoadOrReregisterAsync(wait.Token));
        Assert.False(File.Exists(Stands.ConfigPath));
    }
}
