using System.Collections.Generic;

namespace ExportPluginsTypes
{
    public interface IFlowBlockController
    {
        List<IFlowBlock> blocks { get; }
        /// <summary>
        /// Removes or disables a block, selected by its BlockID.
        /// </summary>
        void RemoveBlock(int BlockID);
        void DisableBlock(int BlockID);
        void MainLog(string LogText);
    }
}
