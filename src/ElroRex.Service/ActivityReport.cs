/*
 * Carries one activity snapshot: the last input times (null when unknown), the Windows and
 * Zennetia user names, Zennetia's version, today's active and idle seconds, and whether the
 * database was reachable.
 */
namespace ElroRex.Service;
public sealed class ActivityReport {
    public DateTimeOffset? LastActivityUtc { get; set; }
    public DateTimeOffset? LastKeyboardUtc { get; set; }
    public DateTimeOffset? LastMouseUtc { get; set; }
    public string WindowsUser { get; set; } = "";
    public string ZennetiaUser { get; set; } = "";
    public string ZennetiaVersion { get; set; } = "";
    public long ActiveSecondsToday { get; set; }
    public long IdleSecondsToday { get; set; }
    public bool DatabaseReachable { get; set; }
}
