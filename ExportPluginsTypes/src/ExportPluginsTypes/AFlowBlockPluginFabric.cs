/*
 * Web plugin base whose subclasses create a flow block for a block id.
 */
namespace ExportPluginsTypes
{
    public abstract class AFlowBlockPluginFabric : AWebPlugin, IFlowBlockPluginFabric
    {
        public abstract IFlowBlock CreateBlock(int BlockId);
    }
}
