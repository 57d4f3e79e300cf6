// Stands in for Windows' file access control on Linux. The only accounts the program names, SYSTEM and the Administrators, are both
// root here: a file created with a protected FileSecurity (one that inherits nothing from its folder) is its owner's alone (mode 600);
// an unprotected one keeps the folder's default, readable by every account.
namespace System.Security.AccessControl;

internal enum AccessControlType { Allow }

internal enum FileSystemRights { Write, FullControl }

internal sealed record FileSystemAccessRule(Principal.SecurityIdentifier Identity, FileSystemRights Rights, AccessControlType Type);

internal sealed class FileSecurity
{
    internal bool IsProtected { get; private set; }

    public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => IsProtected = isProtected;

    public void AddAccessRule(FileSystemAccessRule rule) { }
}

internal static class FileSystemAclExtensions
{
    public static FileStream Create(this FileInfo fileInfo, FileMode mode, FileSystemRights rights, FileShare share, int bufferSize, FileOptions options, FileSecurity? fileSecurity) =>
        new(fileInfo.FullName, new FileStreamOptions { Mode = mode, Access = FileAccess.Write, Share = share, BufferSize = bufferSize, Options = options, UnixCreateMode = fileSecurity?.IsProtected == true ? UnixFileMode.UserRead | UnixFileMode.UserWrite : null });
}
