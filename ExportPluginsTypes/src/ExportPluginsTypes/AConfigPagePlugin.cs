/*
 * Marks web plugins that serve as configuration pages and adds no members.
 */
namespace ExportPluginsTypes
{
    public abstract class AConfigPagePlugin : AWebPlugin, IConfigPagePlugin
    {
    }
}
