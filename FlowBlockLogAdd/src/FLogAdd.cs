/*
 * Provides a log-writing flow block and the factory that creates it. The factory unpacks an
 * embedded static resource archive when constructed, unless Inited is already true. Each LogAdd
 * block builds a TagTextRenderer from its "Template" setting in Init, but only after the "LogAdd"
 * license check passes. Its one input port renders each incoming tag read and hands the text to
 * that read's reader via OnLog. Renderer creation and rendering share rootlock, and Init must run
 * before Caption or any input.
 */
using System;
using System.Collections.Generic;
using ExportPluginsTypes;
using BRIVONEX.Settings;
using System.IO;
using System.Security.Cryptography;

namespace FlowBlockLogAdd
{
    public class FLogAdd : AFlowBlockPluginFabric
    {
        public static bool Inited;

        public FLogAdd()
        {
            if (Inited) return;
            UncompressResources(typeof(FLogAdd).Assembly.GetManifestResourceStream("FlowBlockLogAdd.Res.static.zip"));
        }

        public override IFlowBlock CreateBlock(int BlockId)
        {
            return new LogAdd(BlockId);
        }

        public override string PluginName()
        {
            return "LogAdd";
        }
    }

    public class LogAdd : AFlowBlock
    {
        private int BlockIndex;
        private ISettingsHolder settings;
        private Func<string, bool> lic;
        private TagTextRenderer render;

        public LogAdd(int BlockId)
        {
            BlockIndex = BlockId;
        }

        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;
            // On a failed license check the method returns before render and settings are
            // assigned, so both stay unset.
            if (!lic("LogAdd"))
                return;
            lock (rootlock)
            {
                // A missing "Template" setting gives the text "Unconfigured log!".
                render = new TagTextRenderer(settings.Get<string>("Template", "Unconfigured log!"));
            }
            settings.Update();
            this.settings = settings;
        }

        public override int BlockId()
        {
            return BlockIndex;
        }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            // No commands are handled, so every call throws.
            throw new NotSupportedException();
        }

        public override string Caption()
        {
            // Falls back to "Unknown" when no "Name" setting exists.
            return settings.Get<string>("Name", "Unknown");
        }

        public override int InCount()
        {
            return 1;
        }

        public override int OutCount()
        {
            // Zero outputs make this block a sink: reads end here as log text.
            return 0;
        }

        private void OnInput(List<TagReadInfo> reads)
        {
            lock (rootlock)
            {
                // Reads are logged in list order under the lock; an empty list logs nothing.
                foreach (TagReadInfo d in reads)
                    d.reader.OnLog(render.Process(d));
            }
        }

        public override void InPortsFill()
        {
            base.InPortsFill();

            // Slot 0 is set after the base fill so that the single input port calls OnInput.
            InPorts[0] = new Action<List<TagReadInfo>>(OnInput);
        }

        public override void OnOtherDelete(IFlowBlock block)
        {
            return;
        }

        public override void OnOtherDisable(IFlowBlock block)
        {
            return;
        }

        public override void OnDisable()
        {
            return;
        }

        public override void OnDelete()
        {
            return;
        }

        public override void OnAllBlocksInited()
        {
            return;
        }
    }
}
