// Stand-in for System.Security.Principal.WindowsIdentity, compiled into the service only off Windows:
// there is no Windows account here, so User is null and windows_sid goes out empty.
namespace System.Security.Principal;
public sealed class WindowsIdentity {
    /// <summary>
    /// Gives an identity with no account, unlike Windows, which returns the current user's identity
    /// with its SID.
    /// </summary>
    public static WindowsIdentity GetCurrent() => new();
    public SecurityIdentifier? User => null;
}
