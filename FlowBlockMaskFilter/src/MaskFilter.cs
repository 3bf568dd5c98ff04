/*
 * Builds a flow-block plugin that splits incoming tag reads by whether their Epc string matches
 * any configured prefix/postfix mask. Init reads the "Masks" rows from settings into Mask objects.
 * Each input batch then goes through OnInput to a process delegate. That delegate is rebuilt
 * whenever an output link is added or removed, so work is done only for the ports that are mapped.
 * A matching read goes to output 1, any other read to output 0. The mask array and the delegate
 * are both read and swapped under rootlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ExportPluginsTypes;
using BRIVONEX.Settings;

namespace FlowBlockMaskFilter
{
    public class FMaskFilter : AFlowBlockPluginFabric
    {
        /// <summary>
        /// When true, the constructor skips unpacking the embedded static.zip resource.
        /// </summary>
        public static bool Inited = false;
        public FMaskFilter()
        {
            if (Inited) return;
            UncompressResources(typeof(FMaskFilter).Assembly.GetManifestResourceStream("FlowBlockMaskFilter.Res.static.zip"));
        }


        public override IFlowBlock CreateBlock(int BlockId)
        {
            return new MaskFilter(BlockId);
        }

        public override string PluginName()
        {
            return "MaskFilter";
        }
    }


    /// <summary>
    /// Normalizes both ends by trimming, removing spaces and upper-casing, then binds Valid to one
    /// checker so each read costs no branching. Example: prefix " e2 80 " with an empty postfix
    /// becomes "E280" and uses ValidatePrefix. The Epc itself is compared unchanged.
    /// </summary>
    class Mask
    {
        public Func<string, bool> Valid;
        public string PreFix = "";
        public string PostFix = "";

        public Mask(string prefix, string postfix)
        {
            PreFix = prefix.Trim().Replace(" ","").ToUpper();
            PostFix = postfix.Trim().Replace(" ","").ToUpper();

            bool haspre = PreFix != "";
            bool haspost = PostFix != "";

            // With both ends empty the mask matches every read.
            if(haspre){
                if(haspost)
                    Valid = Validate;
                else Valid = ValidatePrefix;
            } else {
                if(haspost) Valid = ValidatePostfix;
                else Valid = AnyTag;
            }
        }

        bool ValidatePostfix(string EPC)
        {
            return EPC.EndsWith(PostFix);
        }

        bool ValidatePrefix(string EPC)
        {
            return EPC.StartsWith(PreFix);
        }

        bool Validate(string EPC)
        {
            return EPC.StartsWith(PreFix) && EPC.EndsWith(PostFix);
        }

        bool AnyTag(string EPC)
        {
            return true;
        }


    }

    public class MaskFilter : AFlowBlock
    {
        const int PortNoID = 0;
        const int PortYesID = 1;

        private int BlockIndex = 0;
        private ISettingsHolder settings;

        /// <summary>
        /// Starts as CheckUnmapped, so batches arriving before any output is linked are dropped.
        /// </summary>
        private Action<List<TagReadInfo>> process;
        private Func<string,bool> lic;

        /// <summary>
        /// With no masks nothing matches: CheckMasksAll sends every read to the No port.
        /// </summary>
        private Mask[] allmasks = new Mask[0];

        public MaskFilter(int BlockId) 
        {
            BlockIndex = BlockId;
            process = CheckUnmapped;
        }

        public override void Init(ISettingsHolder settings, Func<string,bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;
            // Without the license the mask array stays empty.
            if(!lic("MaskFilter")) 
                return;

            SettingsArray arr = settings.GetArr("Masks");
            List<Mask> masks = new List<Mask>();
            
            foreach(SubSettings row in arr)
                masks.Add(new Mask(row.Get<string>("Prefix", ""), row.Get<string>("Postfix", "")));
            
            settings.Update();
            this.settings = settings;   
            // Same lock as OnInput, so a batch in progress finishes with the old mask set.
            lock (rootlock)
            {
                allmasks = masks.ToArray();
            }
 
        }

        /// <summary>
        /// Picks the checker from the mapped ports: both mapped uses CheckMasksAll, Yes only uses
        /// CheckMasksYes, No only uses CheckMasksNo, neither uses CheckUnmapped. Callers hold
        /// rootlock.
        /// </summary>
        void UpdateProcess()
        {
            //if no out linked - do nothing
            if(IsMappedOut(PortYesID))
            {
                if(IsMappedOut(PortNoID))
                    process = CheckMasksAll;
                else process = CheckMasksYes;
            } else
            {
                if(IsMappedOut(PortNoID))
                    process = CheckMasksNo;
                else process = CheckUnmapped;
            }
        }

        public override int BlockId()
        {
            return BlockIndex;
        }


        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            throw new NotSupportedException();
        }

        public override string Caption()
        {
            return settings.Get<string>("Name", "Unknown");
        }

        public override int InCount()
        {
            return 1;
        }

        public override int OutCount()
        {
            return 2;
        }

        void OnInput(List<TagReadInfo> reads)
        {
            lock(rootlock)
            {
                process(reads);
            }
        }

        /// <summary>
        /// The first matching mask wins and the break stops the scan. A read satisfying two masks,
        /// such as prefix "E2" and postfix "01" on "E2…01", is sent to Yes once.
        /// </summary>
        void CheckMasksAll(List<TagReadInfo> reads)
        {
            foreach (var read in reads)
            {
                string EPC = read.Epc;
                bool matched = false;
                foreach (var m in allmasks)
                {
                    if (m.Valid(EPC))
                    {
                        //send yes
                        SendToOut(PortYesID, read);
                        matched = true;
                        break;
                    }
                }

                if(!matched)
                    SendToOut(PortNoID, read);

            }
            // Sends are flushed once per batch, not once per read.
            FlushSend();
        }

        /// <summary>
        /// Reads that match no mask are dropped here because the No port is unlinked.
        /// </summary>
        void CheckMasksYes(List<TagReadInfo> reads)
        {
            foreach (var read in reads)
            {
                string EPC = read.Epc;
                foreach (var m in allmasks)
                {
                    if (m.Valid(EPC))
                    {
                        //send yes
                        SendToOut(PortYesID, read);
                        break;
                    }
                }

            }
            FlushSend();
        }


        /// <summary>
        /// Only unmatched reads are forwarded; matched reads are dropped because the Yes port is
        /// unlinked.
        /// </summary>
        void CheckMasksNo(List<TagReadInfo> reads)
        {
            foreach (var read in reads)
            {
                string EPC = read.Epc;
                bool matched = false;
                foreach (var m in allmasks)
                {
                    if (m.Valid(EPC))
                    {
                        matched = true;
                        break;
                    }
                }

                if(!matched)
                    SendToOut(PortNoID, read);
            }
            FlushSend();
        }

        void CheckUnmapped(List<TagReadInfo> reads)
        {
            //do nothing
        }

        public override void MapOutAdd(int OutId, int BlockId, int InId, Action<List<TagReadInfo>> dst)
        {
            // The base update runs first so IsMappedOut already reflects the new link when the
            // checker is chosen.
            base.MapOutAdd(OutId, BlockId, InId, dst);
            lock (rootlock)
            {
                UpdateProcess();
            }
        }

        public override void MapOutDel(int OutId, int BlockId, int InId)
        {
            // As with adding, the link is removed before the checker is re-chosen.
            base.MapOutDel(OutId, BlockId, InId);
            lock (rootlock)
            {
                UpdateProcess();
            }
        }

        public override void InPortsFill()
        {
            base.InPortsFill();
            // Input port 0 is the only input (InCount is 1) and feeds OnInput.
            InPorts[0] = OnInput;
        }

        public override void OnOtherDelete(IFlowBlock block)
        {
        }

        public override void OnOtherDisable(IFlowBlock block)
        {
        }

        public override void OnDisable()
        {
        }

        public override void OnDelete()
        {
        }

        public override void OnAllBlocksInited()
        {
        }
    }
}
