/*
 * Plugin factory: unless Inited is set, the constructor unpacks the embedded
 * ReaderObbeRen.Res.static.zip resource; CreateReader builds an ObbeRen reader for a block id, and
 * PluginName returns "ObbeRen".
 */
using ExportPluginsTypes;

namespace ReaderObbeRen
{
    public class FObbeRen : ARfidPluginFabric
    {
        public static bool Inited = false;

        public FObbeRen()
        {
            if (Inited)
                return;
            UncompressResources(typeof(FObbeRen).Assembly.GetManifestResourceStream("ReaderObbeRen.Res.static.zip"));
        }

        public override IRfidPortalReader CreateReader(int BlockId)
        {
            return new ObbeRen(BlockId);
        }

        public override string PluginName()
        {
            return "ObbeRen";
        }

    }
}
