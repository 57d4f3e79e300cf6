using Xunit;

namespace SysaNia.Tests;

public sealed class AgentIdentityTests
{
    [Fact]
    public async Task LoadAsyncThrowsWhenNothingIsStored()
    {
        await Program.ClearConfig();
        await Assert.ThrowsAsync<AgentConfigUnavailableException>(() => AgentIdentity.LoadAsync(CancellationToken.None));
    }
}
