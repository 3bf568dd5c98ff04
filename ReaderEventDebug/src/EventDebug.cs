/*
 * A plugin factory and a debug reader that turn "PutEpc" commands into tag reads without any
 * hardware. ExecProc queues EPC and port pairs in an async pipe. A background thread, started in
 * the reader's constructor, takes all queued entries at once and processes them under rootlock.
 * Each entry on a mapped output is sent there as a TagReadInfo, and the batch is then flushed.
 * Init must run before Caption, because it stores the settings holder that Caption reads.
 */
using System;
using System.Collections.Generic;

namespace ReaderEventDebug
{
    public class FEventDebug : ExportPluginsTypes.ARfidPluginFabric
    {
        public static bool Inited = false;

        public FEventDebug()
        {
            // When Inited is already true, the embedded static.zip resource is not unpacked again.
            if (Inited) //dual load not supported
                return;
            UncompressResources(typeof(FEventDebug).Assembly.GetManifestResourceStream("ReaderEventDebug.Res.static.zip"));
        }

        public override ExportPluginsTypes.IRfidPortalReader CreateReader(int BlockId)
        {
            // Each call builds a separate reader, which starts its own background thread.
            return new EventDebug(BlockId);
        }

        public override string PluginName()
        {
            return "EventDebug";
        }
    }

    public class EventDebug : ExportPluginsTypes.ARfidPortalReader
    {
        private int BlockIndex;

        private BRIVONEX.Settings.ISettingsHolder settings;
        System.Threading.Thread readThread;

        Func<string, bool> lic;


        /// <summary>
        /// Usecase :  run in RAM many tags without any data trasnfers 
        /// </summary>
        BRIVONEX.AsyncData.AsyncPipe<PostedRead> data = new BRIVONEX.AsyncData.AsyncPipe<PostedRead>();
        public EventDebug(int BlockId)
        {
            BlockIndex = BlockId;
            // The thread starts at construction, before Init. Because it is a background thread,
            // it does not keep the process alive.
            readThread = new System.Threading.Thread(BgRead);
            readThread.IsBackground = true;
            readThread.Start();
        }

        public override void Init(BRIVONEX.Settings.ISettingsHolder settings, Func<string, bool> licCheck, ExportPluginsTypes.IFlowBlockController controller)
        {
            lic = licCheck;
            // Keys AntennaName1 to AntennaName4 fill ant[0] to ant[3]. A missing key takes a
            // default such as "Antenna 2" for i = 2.
            for (int i = 1; i <= 4; i++)
            {
                ant[i - 1] = settings.Get<string>("AntennaName" + i, "Antenna " + i);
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

            if (cmdName == "PutEpc")
            {
                
                // A disabled reader drops the read and only logs it, but the caller still gets
                // Result OK.
                if (!enabled)
                {
                    OnLog("Reader disabled");
                }
                else
                {
                    // Port goes through int.Parse, so a missing or non-numeric Port value throws
                    // here and nothing is queued.
                    data.Push(new PostedRead()
                    {
                        EPC = p["EPC"],
                        Port =int.Parse(p["Port"])
                    }
                        );
                }

            }


            else
                throw new NotImplementedException();
            return new Dictionary<string, string>() { { "Result", "OK" } };
        }

        public override bool IsAlive()
        {
            return true;
        }

        public override void ReconnectReader()
        {
            OnLog("Reconnect");
            // Reconnecting only logs and marks the reader Stopped; no connection is made.
            RunState = ExportPluginsTypes.RunStates.Stopped;
        }

        public override void StopReader()
        {
            OnLog("Stop");
        }

        void BgRead()
        {
            while (true)
            {
                
                // Everything pushed since the last pass is handled as one batch.
                var val = data.PopAll() ;
                OnLog("OnTags");
                // rootlock keeps batch routing from overlapping other work that takes the same
                // lock.
                lock (rootlock) ProcessData(val);
            }
        }

        void ProcessData(PostedRead []reads)
        {

            foreach (var tag in reads)  
            {
                
                // Posted ports are zero-based for routing, while AntennaPort is one-based. For
                // example, Port 0 goes to output 0 and is reported as antenna 1.
                int port = tag.Port;
                if (IsMappedOut(port))//check out is allowed to route
                {
                    ExportPluginsTypes.TagReadInfo t = new ExportPluginsTypes.TagReadInfo()
                    {
                        DateRead = DateTime.Now,
                        AntennaPort = port + 1,
                        ReaderBlockId = BlockIndex,
                        Rssi = double.NaN,
                        Epc = tag.EPC,
                        ReadCount = 1,
                        Tid = "",
                        reader = this
                    };
                    SendToOut(port, t);
                }
            }

            
            // The flush runs once per batch, even when no tag was routed.
            FlushSend();

        }


        public override int MaxGpo()
        {
            return 4;
        }

        class PostedRead
        {
            public string EPC;
            public int Port;
        }
        public override void PulseGpo(int GpoId)
        {
            // Only indexes above 4 are rejected. Zero and negative values fall through to the log.
            if (GpoId > MaxGpo())
            {
                OnLog("Unsupported Gpo index! GPO" + GpoId);
                return; //unsupported
            }

            OnLog("PulseGpo" + GpoId);
            return;
        }


        public override string Caption()
        {
            // Caption reads settings, which is null until Init has run.
            return settings.Get<string>("Name", "Unknown");
        }


        public override int InCount()
        {
            // The reader has no inputs and four outputs, one for each antenna port.
            return 0;
        }

        public override int OutCount()
        {
            return 4;
        }
    }
}
