namespace ExportPluginsTypes
{
    public interface IRfidPluginFabric : IWebPlugin
    {
        /// <summary>
        /// Each reader the factory creates is given its BlockId.
        /// </summary>
        IRfidPortalReader CreateReader(int BlockId);
    }
}
