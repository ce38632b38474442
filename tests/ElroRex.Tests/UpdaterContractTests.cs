/*
 * Checks that UpdateManifest and OnlineRelease read snake_case JSON names into their properties,
 * and that fields missing from the JSON keep the values the types start with.
 */
using System.Text.Json;
using ElroRex.Updater;
using Xunit;

namespace ElroRex.Tests;

public sealed class UpdaterContractTests
{
    [Fact]
    public void ManifestAndReleaseReadSnakeCaseJsonAndKeepDefaults()
    {
        // Each file and migration entry is an empty object, so only the list counts are checked.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>("""{"target_version":"1.2.0","minimum_version":"1.0.0","files":[{}],"migrations":[{}]}""")!;
        Assert.Equal(("1.2.0", "1.0.0", 1, 1), (manifest.TargetVersion, manifest.MinimumVersion, manifest.Files.Count, manifest.Migrations.Count));
        // None of these three values appear in the JSON, so they must be the manifest's defaults.
        Assert.Equal((1, "ElroRex", "release_notes.txt"), (manifest.SchemaVersion, manifest.Product, manifest.ReleaseNotesFile));

        var release = JsonSerializer.Deserialize<OnlineRelease>("""{"ok":true,"latest_version":"1.2.0","update_available":true,"package_size":42,"release_notes":"Notes"}""")!;
        Assert.Equal((true, "1.2.0", true, 42L, "Notes"), (release.Ok, release.LatestVersion, release.UpdateAvailable, release.PackageSize, release.ReleaseNotes));
        // package_url and package_sha256 are absent, so both stay empty strings rather than null.
        Assert.Equal(("", ""), (release.PackageUrl, release.PackageSha256));
    }
}
