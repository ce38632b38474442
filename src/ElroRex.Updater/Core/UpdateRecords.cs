namespace ElroRex.Updater;

/// <summary>
/// Represents data about the current installation.
/// </summary>
public sealed record InstallationInfo(
    string InstallRoot,
    string DataRoot,
    string CurrentVersion,
    string ServiceName);

/// <summary>
/// Represents the summary of an update operation.
/// </summary>
public sealed record UpdateSummary(
    UpdateManifest Manifest,
    string ReleaseNotes,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> SkippedFiles);
