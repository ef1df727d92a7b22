// Stand-in for System.Security.Principal.WindowsIdentity in the service's non-Windows build: .NET
// throws PlatformNotSupportedException for it off Windows, and the diagnostic capture records who
// ran it. It reports the process's own user; root stands where NT AUTHORITY\SYSTEM would.
namespace System.Security.Principal;

internal sealed class WindowsIdentity
{
    private WindowsIdentity(string name) => Name = name;

    public string Name { get; }

    public bool IsSystem => Name == "root";

    public static WindowsIdentity GetCurrent() => new(Environment.UserName);
}
