// Example of the updater's data contracts: reads an update manifest and an update server answer from the JSON files
// named on the command line, and prints the UpdateSummary for them and an UpdateLog started for an installation.
using System.Text.Json;
using ElroRex.Updater;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project src/ElroRex.Updater.Example -- <manifest.json> <release.json>");
    // Exit code 2 marks wrong usage, apart from 0 on success.
    return 2;
}
// The ! assumes each file holds a JSON object; a file holding just null deserializes to null and
// fails at the first member access.
var manifest = JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(args[0]))!;
var release = JsonSerializer.Deserialize<OnlineRelease>(File.ReadAllText(args[1]))!;
var installation = new InstallationInfo(@"C:\Program Files\ElroRex", @"C:\ProgramData\ElroRex", "1.0.0", "ElroRex Service");
var summary = new UpdateSummary(manifest, release.ReleaseNotes, Array.Empty<string>(), Array.Empty<string>());
var log = new UpdateLog(installation, manifest.TargetVersion, @"C:\ProgramData\ElroRex\backup\1.0.0", repair: false);
Console.WriteLine(JsonSerializer.Serialize(new { summary, log }, new JsonSerializerOptions { WriteIndented = true }));
return 0;
