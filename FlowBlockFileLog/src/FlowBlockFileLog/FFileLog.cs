/*
 * Plugin factory named "FileLog" that creates FileLog blocks with the given id. Unless the static
 * Inited flag is set, construction unpacks the embedded static.zip resource.
 */
using System.IO;
namespace FlowBlockFileLog
{
    public class FFileLog : ExportPluginsTypes.AFlowBlockPluginFabric
    {
        public static bool Inited = false;
        public FFileLog()
        {
            if (Inited)
                return;
            UncompressResources(typeof(FFileLog).Assembly.GetManifestResourceStream("FlowBlockFileLog.Res.static.zip"));
        }

        public override ExportPluginsTypes.IFlowBlock CreateBlock(int BlockId)
        {
            return new FileLog(BlockId);
        }

        public override string PluginName()
        {
            return "FileLog";
        }
    }
}
