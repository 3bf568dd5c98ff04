using System;
using System.Collections.Generic;

namespace ExportPluginsTypes
{
    /// <summary>
    /// Output ports are connected to input ports of other blocks by block id and port number; tag
    /// reads are sent as lists through the callback of the target port.
    /// </summary>
    public interface IFlowBlock : IWebBlock
    {
        int InCount();
        int OutCount();
        bool IsEnabled { get; set; }
        void MapOutAdd(int OutId, int BlockId, int InId, Action<List<TagReadInfo>> dst);
        void MapOutDel(int OutId, int BlockId, int InId);
        bool IsMappedOut(int OutId);
        List<FlowPortMap> MapOutGet();
        /// <summary>
        /// Sends one tag read; FlushSend is the separate call that flushes.
        /// </summary>
        void SendToOut(int OutId, TagReadInfo tag);
        void FlushSend();
        /// <summary>
        /// Keyed by input port number, with one callback per port.
        /// </summary>
        Dictionary<int, Action<List<TagReadInfo>>> InPortsGet();
        void InPortsFill();
        void Stop();

        /// <summary>
        /// Tells this block that another block is being deleted or disabled, so it can drop
        /// mappings that point at that block.
        /// </summary>
        void OnOtherDelete(IFlowBlock block);
        void OnOtherDisable(IFlowBlock block);
        void OnDisable();
        void OnDelete();
        void OnAllBlocksInited();
    }
}
