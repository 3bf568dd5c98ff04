/*
 * Plugin factory that creates TagsOnline blocks for a given block id and, unless the static Inited
 * flag is set, unpacks the embedded static.zip resource when it is constructed.
 */
using ExportPluginsTypes;

namespace FlowBlockTagsOnline
{
    public class FTagsOnline : AFlowBlockPluginFabric
    {
        public static bool Inited;
        public FTagsOnline()
        {
            if (Inited) return;
            UncompressResources(typeof(FTagsOnline).Assembly.GetManifestResourceStream("FlowBlockTagsOnline.Res.static.zip"));
        }
        public override IFlowBlock CreateBlock(int BlockId)
        {
            return new TagsOnline(BlockId);
        }
        public override string PluginName()
        {
            return "TagsOnline";
        }
    }
}
