// Stands in for Windows on Linux: the current user's identity and its administrator role, where root (uid 0) is the administrator,
// and the well-known accounts that stubs/windows/FileSecurity.cs grants access to.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

internal sealed class WindowsIdentity(uint userId) : IDisposable
{
    internal uint UserId => userId;

    public static WindowsIdentity GetCurrent() => new(geteuid());

    public void Dispose() { }

    [DllImport("libc")]
    private static extern uint geteuid();
}

internal sealed class WindowsPrincipal(WindowsIdentity identity)
{
    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && identity.UserId == 0;
}

internal enum WellKnownSidType { LocalSystemSid, BuiltinAdministratorsSid }

internal sealed record SecurityIdentifier(WellKnownSidType SidType, SecurityIdentifier? DomainSid);
