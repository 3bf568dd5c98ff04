/*
 * Web plugin base whose subclasses create an RFID portal reader for a block id.
 */
namespace ExportPluginsTypes
{
    public abstract class ARfidPluginFabric : AWebPlugin, IRfidPluginFabric
    {
        public abstract IRfidPortalReader CreateReader(int BlockId);
    }
}
