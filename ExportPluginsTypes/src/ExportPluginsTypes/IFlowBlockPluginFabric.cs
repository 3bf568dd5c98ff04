namespace ExportPluginsTypes
{
    public interface IFlowBlockPluginFabric : IWebPlugin
    {
        /// <summary>
        /// Each block the factory creates is given its BlockId.
        /// </summary>
        IFlowBlock CreateBlock(int BlockId);
    }
}
