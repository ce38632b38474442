/*
 * An empty sealed class that declares no members, so its instances carry no data.
 */
namespace ElroRex.Updater;

public sealed class ConfigMigration
{
}
