/*
 * Base for blocks in a data-flow graph, where each block has numbered input and output ports and
 * lists of tag reads pass from an output to the input delegates of other blocks. MapOutAdd and
 * MapOutDel record the wiring in OutPort_to_Blocks and mirror it in IsMapOut. A subclass queues
 * reads with SendToOut, then calls FlushSend, which hands each port's batch to every mapped input
 * and clears the queue. Input ports are built lazily by InPortsFill the first time InPortsGet is
 * called. Wiring, the enabled flag and the input dictionary are guarded by rootlock, while
 * SendToOut and FlushSend take no lock themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVONEX.Settings;

namespace ExportPluginsTypes
{
    /// <summary>
    /// One connection as MapOutGet reports it: the output port, the target block id and that
    /// block's input port.
    /// </summary>
    public class FlowPortMap
    {
        public int outid;
        public int blockid;
        public int inid;
    }
    public abstract class AFlowBlock : IFlowBlock
    {
        /// <summary>
        /// A connection target: the block and input it belongs to, plus the delegate that receives
        /// the batch.
        /// </summary>
        protected struct inportinfo
        {
            public int blockid;
            public int inid;
            public Action<List<TagReadInfo>> put;
        }

        protected object rootlock = new object();
        protected Dictionary<int, List<inportinfo>> OutPort_to_Blocks = new Dictionary<int,List<inportinfo>>();
        /// <summary>
        /// Records whether each output port has at least one target; it is null until the first
        /// MapOutAdd, which allocates OutCount() slots.
        /// </summary>
        protected bool[] IsMapOut = null;
        /// <summary>
        /// Holds the reads queued per output port since the last flush; TmpHasData lets FlushSend
        /// return at once when nothing was queued.
        /// </summary>
        private bool TmpHasData = false;
        private Dictionary<int, List<TagReadInfo>> OutPort_to_TmpEvents = new Dictionary<int, List<TagReadInfo>>();
        protected bool enabled = true;
        protected Dictionary<int, Action<List<TagReadInfo>>> InPorts;

        public bool IsEnabled
        {
            get
            {
                lock (rootlock)
                {
                    return enabled;
                }
            }

            set
            {
                lock (rootlock)
                {
                    enabled = value;
                }
            }
        }



        public abstract int BlockId();
        
        public abstract string Caption();
        
        public abstract Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p);
        
        public abstract int InCount();
        
        public abstract void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller);
        
        public abstract int OutCount();

        public abstract void OnOtherDelete(IFlowBlock block);

        public abstract void OnOtherDisable(IFlowBlock block);
        
        public abstract void OnDisable();
        
        public abstract void OnDelete();
        
        public abstract void OnAllBlocksInited();
        
        private void MapOutAddInternal(int OutId, int BlockId, int InId, Action<List<TagReadInfo>> dst)
        {
            lock (rootlock)
            {
                if (IsMapOut == null)
                    IsMapOut = new bool[OutCount()];
                if (!OutPort_to_TmpEvents.ContainsKey(OutId))
                    OutPort_to_TmpEvents[OutId] = new List<TagReadInfo>();
                List<inportinfo> lst;
                // The first target on a port creates its list and sets the IsMapOut flag, and
                // later targets are appended unchecked, so the same block and input can be listed
                // twice.
                if (!OutPort_to_Blocks.ContainsKey(OutId))
                {
                    lst = new List<inportinfo>();
                    OutPort_to_Blocks[OutId] = lst;
                    IsMapOut[OutId] = true;
                }
                else
                {
                    lst = OutPort_to_Blocks[OutId];
                }

                lst.Add(new inportinfo() { blockid = BlockId, inid = InId, put = dst });
            }
        }

        public virtual void MapOutAdd(int OutId, int BlockId, int InId, Action<List<TagReadInfo>> dst)
        {
            // An OutId past the last port maps to every port: with OutCount() of 2 and OutId 5,
            // outputs 0 and 1 both get the target.
            if (OutId < OutCount())
                MapOutAddInternal(OutId, BlockId, InId, dst);
            else
                for (int i = 0; i < OutCount(); i++)
                    MapOutAddInternal(i, BlockId, InId, dst);
        }
        

        private void MapOutDelInternal(int OutId, int BlockId, int InId)
        {
            lock (rootlock)
            {
                if (!OutPort_to_Blocks.ContainsKey(OutId))
                    return;
                // Only the first matching target is removed, so a duplicated connection needs one
                // call per copy.
                var index = OutPort_to_Blocks[OutId].FindIndex((inportinfo i) => i.blockid == BlockId && i.inid == InId);
                if (index < 0)
                    return;
                OutPort_to_Blocks[OutId].RemoveAt(index);
                if (OutPort_to_Blocks[OutId].Count == 0)
                {
                    OutPort_to_Blocks.Remove(OutId);
                    // Its buffer goes too, or the next FlushSend finds no mapping for it.
                    OutPort_to_TmpEvents.Remove(OutId);
                    IsMapOut[OutId] = false;
                }
            }
        }

        public virtual void MapOutDel(int OutId, int BlockId, int InId)
        {
            // Follows the same out-of-range rule as MapOutAdd, so the target is removed from every
            // port.
            if (OutId < OutCount())
                MapOutDelInternal(OutId, BlockId, InId);
            else
                for (int i = 0; i < OutCount(); i++)
                    MapOutDelInternal(i, BlockId, InId);
        }

        public virtual void Stop()
        {            
        }

        public bool IsMappedOut(int OutId)
        {
            // Returns false before any mapping exists, for ports out of range and for ports whose
            // last target was removed.
            return (IsMapOut != null && OutId < IsMapOut.Length && IsMapOut[OutId]);
        }

        public void SendToOut(int OutId, TagReadInfo tag)
        {
            // Reads are only queued here, and nothing reaches other blocks until FlushSend.
            TmpHasData = true;
            if (OutPort_to_TmpEvents.ContainsKey(OutId))
                OutPort_to_TmpEvents[OutId].Add(tag);
            else
                OutPort_to_TmpEvents[OutId] = new List<TagReadInfo>() { tag };
        }

        public void FlushSend()
        {
            if (!TmpHasData)
                return;
            // The same List instance is passed to every target of its port.
            foreach (var t in OutPort_to_TmpEvents)
            {
                foreach (var a in OutPort_to_Blocks[t.Key])
                {
                    a.put(t.Value);
                }
            }

            ClearTemp();
        }

        private void ClearTemp()
        {
            TmpHasData = false;
            // A fresh dictionary replaces the old one, so the lists already handed to targets are
            // not cleared under them.
            OutPort_to_TmpEvents = new Dictionary<int, List<TagReadInfo>>();
        }

        public Dictionary<int, Action<List<TagReadInfo>>> InPortsGet()
        {
            lock (rootlock)
            {
                // Built once, on first request; an InPortsFill override that calls the base gets
                // an empty dictionary to fill.
                if (InPorts == null)
                    InPortsFill();

                return InPorts;
            }
        }

        public virtual void InPortsFill()
        {
            InPorts = new Dictionary<int, Action<List<TagReadInfo>>>();
        }

        public List<FlowPortMap> MapOutGet()
        {
            // Flattens the wiring, so a port with two targets gives two FlowPortMap entries.
            lock (rootlock)
                return OutPort_to_Blocks.SelectMany((kv)=>kv.Value.Select((x)=>new FlowPortMap() { outid=kv.Key, blockid=x.blockid, inid=x.inid})).ToList();
        }
    }
}
