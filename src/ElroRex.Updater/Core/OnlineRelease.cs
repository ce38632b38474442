/*
 * Maps a snake_case JSON response describing the latest online release, including the package
 * download URL and its expected SHA-256 hash and size.
 */
using System.Text.Json.Serialization;

namespace ElroRex.Updater;

public sealed class OnlineRelease
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; set; } = "";

    [JsonPropertyName("update_available")]
    public bool UpdateAvailable { get; set; }

    [JsonPropertyName("package_url")]
    public string PackageUrl { get; set; } = "";

    /// <summary>
    /// Like the other strings, this defaults to empty when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("package_sha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("package_size")]
    public long PackageSize { get; set; }

    [JsonPropertyName("release_notes")]
    public string ReleaseNotes { get; set; } = "";
}
