/*
 * Plugin factory: the constructor unpacks the embedded static.zip resource unless Inited is set,
 * and CreateReader makes a new ClouCL7206C8 for each block ID.
 */
using ExportPluginsTypes;

namespace ReaderClouCL7206C8
{
    public class FClouCL7206C8 : ARfidPluginFabric
    {
        public static bool Inited = false;

        public FClouCL7206C8()
        {
            if (Inited) return;
            UncompressResources(typeof(FClouCL7206C8).Assembly.GetManifestResourceStream("ReaderClouCL7206C8.Res.static.zip"));
        }
        public override IRfidPortalReader CreateReader(int BlockId)
        {
            return new ClouCL7206C8(BlockId);
        }


        public override string PluginName()
        {
            return "ClouCL7206C8";
        }
    }
}
