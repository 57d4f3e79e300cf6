// Stands in for the Windows registry on Linux: only the machine's id (MachineGuid), read from /etc/machine-id.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey LocalMachine { get; } = new("");
}

internal sealed class RegistryKey(string path) : IDisposable
{
    public RegistryKey? OpenSubKey(string name) => new(name);

    public object? GetValue(string name) =>
        path == "SOFTWARE\\Microsoft\\Cryptography" && name == "MachineGuid" && File.Exists("/etc/machine-id")
            ? Guid.Parse(File.ReadAllText("/etc/machine-id").Trim()).ToString()
            : null;

    public void Dispose() { }
}
