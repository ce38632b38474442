/*
 * Records one update or repair run: the versions involved, the backup location, the timing, the
 * outcome and lists of messages by category. The constructor captures the installation's current
 * version and the start time, and callers fill in completion, success, rollback status and list
 * entries as the run proceeds.
 */
using System.Text.Json.Serialization;

namespace ElroRex.Updater;

public sealed class UpdateLog
{
    public UpdateLog(InstallationInfo installation, string targetVersion, string backupLocation, bool repair)
    {
        CurrentVersion = installation.CurrentVersion;
        TargetVersion = targetVersion;
        Repair = repair;
        BackupLocation = backupLocation;
        StartedUtc = DateTime.UtcNow;
        // Rollback status starts as "Pending" and is a free-form string that callers overwrite
        // later.
        RollbackStatus = "Pending";
        FilesUpdated = new List<string>();
        FilesSkipped = new List<string>();
        MigrationStatus = new List<string>();
        Errors = new List<string>();
        Events = new List<string>();
    }

    public string CurrentVersion { get; }
    public string TargetVersion { get; }
    public bool Repair { get; }
    public string BackupLocation { get; }
    public DateTime StartedUtc { get; }
    /// <summary>
    /// Stays null until a caller marks the run complete.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }
    public bool Success { get; set; }
    public string RollbackStatus { get; set; }
    public List<string> FilesUpdated { get; }
    public List<string> FilesSkipped { get; }
    public List<string> MigrationStatus { get; }
    public List<string> Errors { get; }
    public List<string> Events { get; }
}
