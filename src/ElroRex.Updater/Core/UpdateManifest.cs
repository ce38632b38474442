/*
 * Maps a snake_case JSON update manifest naming the target version, an optional minimum version, a
 * release notes file, and the files and config migrations to apply.
 */
using System.Text.Json.Serialization;

namespace ElroRex.Updater;

public sealed class UpdateManifest
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("product")]
    public string Product { get; set; } = "ElroRex";

    [JsonPropertyName("target_version")]
    public string TargetVersion { get; set; } = "";

    /// <summary>
    /// Nullable, so a manifest without this field deserializes to null rather than an empty string.
    /// </summary>
    [JsonPropertyName("minimum_version")]
    public string? MinimumVersion { get; set; }

    [JsonPropertyName("release_notes_file")]
    public string ReleaseNotesFile { get; set; } = "release_notes.txt";

    [JsonPropertyName("files")]
    public List<UpdateFile> Files { get; set; } = new();

    [JsonPropertyName("migrations")]
    public List<ConfigMigration> Migrations { get; set; } = new();
}
