/*
 * Flow block with one input and no outputs that renders each incoming tag read through a
 * configured template and appends it to a file via Logger. Init creates and starts the logger,
 * OnInput writes to it and OnDelete stops it. All three take rootlock, so a read never meets a
 * half-replaced or stopped logger.
 */
using ExportPluginsTypes;
using System;
using System.Collections.Generic;
using BRIVONEX.Settings;
using BRIVONEX.AsyncData;
using BRIVONEX.AsyncProc;
namespace FlowBlockFileLog
{
    public class FileLog : AFlowBlock
    {
        int BlockIndex = 0;
        ISettingsHolder settings;
        Func<string, bool> lic;
        TagTextRenderer render;
        Logger logger;
        public FileLog(int BlockId)
        {
            BlockIndex = BlockId;
        }
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;
            // Without a license no logger is created, so OnInput drops every read.
            if (!lic("FileLog"))
                return;
            lock (rootlock)
            {
                // Re-initialising stops the old logger first, which drains its queue before a new
                // one takes over.
                if (logger != null)
                {
                    logger.Stop();
                    logger = null;
                }
                // The file name comes from the "Filename" setting, default log.txt, and every line
                // gets the group "Read".
                logger = new Logger(settings.Get("Filename", "log.txt"),"Read");
                logger.Start();
                render = new TagTextRenderer(settings.Get("Template", "Unconfigured log!"));
            }
            settings.Update();
            this.settings = settings;
        }

        public override int BlockId()
        {
            return BlockIndex;
        }

        public override string Caption()
        {
            return settings.Get("Name", "Unknown");
        }

        public override int InCount()
        {
            return 1;
        }

        public override int OutCount()
        {
            return 0;
        }

        private void OnInput(List<TagReadInfo> reads)
        {
            lock (rootlock)
            {
                // The logger is null before a licensed Init or after OnDelete, and reads are then
                // ignored.
                if (logger == null)
                    return;
                foreach (var read in reads)
                {
                    logger.Add(render.Process(read));
                }
            }
        }

        public override void InPortsFill()
        {
            base.InPortsFill();
            // Port 0 accepts batches of reads.
            InPorts[0] = new Action<List<TagReadInfo>>(OnInput);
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
            lock (rootlock)
            {
                if (logger != null)
                {
                    logger.Stop();
                    logger = null;
                }
            }
        }

        public override void OnAllBlocksInited()
        {
            
        }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            // No commands are supported, so every call throws.
            throw new NotSupportedException();
        }
    }
}
