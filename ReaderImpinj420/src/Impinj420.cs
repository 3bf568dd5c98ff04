/*
 * Connects to an Impinj reader through the Octane SDK, configures it from a settings holder, and
 * passes tag reads to the outputs of the base reader class. FImpinj420 is the factory: its
 * constructor unpacks an embedded resource archive, and it creates one Impinj420 per block id. On
 * an Impinj420, Init must run before ReconnectReader, which opens the connection, checks the
 * serial number with the licence callback and applies the reader settings. Reads arrive either
 * through OnTagsReported, handled at once under rootlock, or, when reserved memory is read,
 * through TagOpComplete into a queue that a background thread drains. Keepalive events refresh a
 * timestamp that IsAlive checks against the keepalive period.
 */
using System;
using System.Collections.Generic;
using ExportPluginsTypes;
using BRIVONEX.Settings;
using Impinj.OctaneSdk;
using System.IO;
using System.Threading;
using BRIVONEX.AsyncData;

namespace ReaderImpinj420
{
    public class FImpinj420 : ARfidPluginFabric
    {
        /// <summary>
        /// When true, the constructor skips unpacking the embedded resource archive.
        /// </summary>
        public static bool Inited = false;

        public FImpinj420()
        {
            if (Inited) return;

            Stream str = typeof(FImpinj420).Assembly.GetManifestResourceStream("ReaderImpinj420.Res.static.zip");

            UncompressResources(str);
        }

        public override IRfidPortalReader CreateReader(int BlockId)
        {
            // Each call builds a new reader object, and its constructor starts a dedicated
            // aggregator thread.
            return new Impinj420(BlockId);
        }

        public override string PluginName()
        {
            return "impinj420";
        }
    }

    public class Impinj420 : ARfidPortalReader
    {
        protected int BlockIndex;
        protected ISettingsHolder settings;
        public ImpinjReader reader;

        /// <summary>
        /// Carries successful reserved-memory read results from the SDK's TagOpComplete callback to
        /// the aggregator thread.
        /// </summary>
        AsyncPipe<TagReadOpResult> tags = new AsyncPipe<TagReadOpResult>();
        /// <summary>
        /// Licence callback stored by Init and called with the reader's serial number; a false
        /// result aborts the connection.
        /// </summary>
        Func<string, bool> lic;
        /// <summary>
        /// Time of the last keepalive, reset on every reconnect; IsAlive reports failure once it is
        /// older than the keepalive window.
        /// </summary>
        DateTime LastAliveMessage = DateTime.Now;

        /// <summary>
        /// Keepalive period in ms and the number of lost keepalives tolerated. Both are set in
        /// ReconnectReader, so before the first reconnect they are zero and IsAlive's window is
        /// empty.
        /// </summary>
        uint Period;
        ushort Mult;
        /// <summary>
        /// When true, reads without FastID data are dropped and the TID is filled in.
        /// </summary>
        bool IsFastID;
        /// <summary>
        /// Chooses the event path: TagOpComplete plus the queue when true, TagsReported when false.
        /// </summary>
        bool ReadReserved;
        /// <summary>
        /// When true, the outputs rest high and PulseGpo drives them low briefly; otherwise the
        /// reader produces timed high pulses.
        /// </summary>
        bool GpoInverted;
        Thread tagAggregator;
        
        public Impinj420(int BlockId)
        {
            BlockIndex = BlockId;
            // The thread starts in the constructor, before Init, but it only finds work once
            // TagOpComplete has queued results. As a background thread it does not keep the
            // process alive.
            tagAggregator = new Thread(DoReceiveGroupTags);
            tagAggregator.IsBackground=true;
            tagAggregator.Name = "Impinj420 tagAggregator";
            tagAggregator.Start();
        }

        /// <summary>
        /// Reserved-read results are queued by TagOpComplete and drained here roughly every 200 ms.
        /// Each batch is processed under rootlock, like the batches from OnTagsReported. On any
        /// error the loop logs it, waits 2 s and keeps running, until OnDelete ends the thread.
        /// </summary>
        protected void DoReceiveGroupTags()
        {
            while (true)
            {
                try
                {
                    TagReadOpResult[] asyncTags = tags.PopAll();

                    if (asyncTags.Length > 0)
                        lock (rootlock)
                        {
                            ProcessOps(asyncTags);
                            OnLog("OnTags " + asyncTags.Length);
                        }
                    Thread.Sleep(200);
                }
                catch (Exception E)
                {
                    OnLog("Error on parsing: " + E.Message);
                    Thread.Sleep(2000);
                }
            }
        }

        public override void OnDelete()
        {
            // Ends only the aggregator thread; the reader connection is closed by StopReader.
            tagAggregator.Abort();
        }
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;

            // Return values are ignored here; ReconnectReader reads the same keys again, where
            // they take effect.
            settings.Get<int>("ConnectTimeout", 10000);
            settings.Get<ReaderMode>("ReaderMode", ReaderMode.AutoSetDenseReader);
            settings.Get<AutoStartMode>("AutoStartMode", AutoStartMode.Immediate);
            settings.Get<uint>("AutoStartPeriod", 500);
            settings.Get<AutoStopMode>("AutoStopMode", AutoStopMode.Duration);
            settings.Get<uint>("AutoStopDuration", 1000);
            settings.Get<ushort>("KeepalivesLost", 2);
            settings.Get<uint>("KeepalivePeriod", 1000);

            settings.Get<bool>("UseFastID", false);
            settings.Get<bool>("ReadReserved", false);
            settings.Get<ReportMode>("ReportMode", ReportMode.BatchAfterStop);

            settings.Get<ushort>("Session", 0);
            settings.Get<SearchMode>("SearchMode", SearchMode.DualTarget);

            // Ports 1 to 4 fill ant entries 0 to 3. AntennaPower is "off" or a dBm number, and
            // AntennaSens is "MaxSensivity" or a dBm number, as parsed in ReconnectReader.
            for (int i = 1; i <= 4; i++)
            {
                ant[i - 1] = settings.Get<string>("AntennaName" + i, "Antenna " + i);
                settings.Get<string>("AntennaPower" + i, "off");
                settings.Get<string>("AntennaSens" + i, "MaxSensivity");
            }
            settings.Update();
            // Stored after Update; ReconnectReader and Caption read this field, so both need Init
            // to have run.
            this.settings = settings;
        }
        public override int BlockId()
        {
            return BlockIndex;
        }
        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            // GpoTest is the only command and pulses output 1; any other name throws.
            if (cmdName == "GpoTest")
            {
                OnLog("GpoTest");
                PulseGpo(1);
                return new Dictionary<string, string> { { "Result", "OK" } };
            }
            throw new NotImplementedException();
        }
        bool IsPast(DateTime Date)
        {
            return (Date < DateTime.Now);
        }
        public override bool IsAlive()
        {
            bool res = true;
            // Alive means a connected reader plus a keepalive within Period * 2 * Mult ms. With
            // Period 1000 and Mult 2, the window is 4000 ms.
            if ((reader == null) || (!reader.IsConnected)) res = false;
            res &= (!IsPast(LastAliveMessage.AddMilliseconds(Period * 2 * Mult)));

            // A failed check sets Failed but never sets Running; only OnReaderStarted does that.
            if(!res)
            {
                this.RunState = RunStates.Failed;
            }
            return res;
        }
        public override void ReconnectReader()
        {
            ISettingsHolder sets = this.settings;

            OnLog("try reconnect " + BlockIndex);
            RunState = RunStates.Connecting;


            OnLog("CurrentAddress: " + settings.Get<string>("Address", "NoAddress"));

            // With an unreachable host the state becomes Failed and any existing reader is left as
            // it is.
            if (!RfidNavigator.NetProcessor.IsHostAccessible(sets.Get<string>("Address", "")))
            {
                RunState = RunStates.Failed;
                return;
            }
            try
            {

                // Handlers are removed before Disconnect so events from the old reader no longer
                // reach this object.
                if (reader != null)
                {
                    OnLog("Try Stop");
                    try
                    {
                        reader.TagsReported -= OnTagsReported;
                        reader.ConnectionLost -= OnConnectionLost;
                        reader.KeepaliveReceived -= OnKeepAliveMessage;
                        reader.ReaderStarted -= OnReaderStarted;
                        reader.TagOpComplete -= TagOpComplete;
                    
                    }
                    catch(Exception ex) {
                        OnLog("Try stop error: " + ex.Message);
                    }

                    reader.Disconnect();
                    reader = null;                    
                }

                // Starts the keepalive window from the reconnect, so IsAlive does not fail at once
                // on a stale time.
                LastAliveMessage = DateTime.Now;

                reader = new ImpinjReader();
                // Only the connection and state handlers are attached here; exactly one of
                // TagsReported or TagOpComplete is added below, depending on ReadReserved.
                reader.ConnectionLost += OnConnectionLost;
                reader.KeepaliveReceived += OnKeepAliveMessage;
                reader.ReaderStarted += OnReaderStarted;
                reader.ConnectTimeout = sets.Get<int>("ConnectTimeout", 10000);
                reader.Connect(sets.Get<string>("Address", ""));

                string serial = reader.QueryFeatureSet().SerialNumber;
                bool licok = lic(serial);
               

                OnLog("Reader serial: " + serial);
                // An unlicensed reader is disconnected before any settings are applied.
                if (!licok)
                {
                    OnLog("not licensed reader " + BlockIndex);
                    
                    reader.Disconnect();
                    reader = null;
                    RunState = RunStates.Failed;
                    return;
                }

                // Begins from the reader's defaults and overrides only the fields set below.
                Settings rs = reader.QueryDefaultSettings();

                rs.ReaderMode = sets.Get<ReaderMode>("ReaderMode", ReaderMode.AutoSetDenseReader);
                rs.Report.IncludeAntennaPortNumber = true;
                rs.Report.IncludeSeenCount = true;
                rs.Report.IncludePeakRssi = true;

                IsFastID = sets.Get<bool>("UseFastID", false);
                rs.Report.IncludeFastId = IsFastID;

                ReadReserved = sets.Get<bool>("ReadReserved", false);

                // Reserved reads use Individual report mode, so results come per tag through
                // TagOpComplete; ProcessOps then reads op.Tag from each result.
                if (ReadReserved)
                {
                    rs.Report.OptimizedReadOps.Clear();
                    reader.TagOpComplete += TagOpComplete;
                    rs.Report.Mode = ReportMode.Individual;
                }
                else
                {
                    reader.TagsReported += OnTagsReported;
                    rs.Report.Mode = sets.Get<ReportMode>("ReportMode", ReportMode.BatchAfterStop);
                }
                
                TagReadOp readReservedOp = null;

                if (ReadReserved)
                {
                    readReservedOp = new TagReadOp();
                    readReservedOp.MemoryBank = MemoryBank.Reserved;
                    readReservedOp.WordPointer =0;
                    // Two 16-bit words are 32 bits, which is 8 hex characters; ProcessOps skips
                    // results of any other length.
                    readReservedOp.WordCount = 2;
                    readReservedOp.AccessPassword = TagData.FromHexString("00000000");

                    rs.Report.OptimizedReadOps.Add(readReservedOp);
                }
              
                // Restricts transmission to a single fixed frequency.
                rs.TxFrequenciesInMhz = new List<double>() { 866.9 };

                // The same two values are also written into the reader's keepalive settings below,
                // so the local window matches the reader's link monitoring.
                Mult = settings.Get<ushort>("KeepalivesLost", 2);
                Period = settings.Get<uint>("KeepalivePeriod", 1000);

                GpoInverted = sets.Get<bool>("GpoInvert", false);
                // In pulsed mode, the SetGpo(true) call in PulseGpo yields a 300 ms pulse that the
                // reader ends itself.
                if (!GpoInverted)
                {
                    rs.Gpos.GetGpo(1).Mode = GpoMode.Pulsed;
                    rs.Gpos.GetGpo(1).GpoPulseDurationMsec = 300;
                    rs.Gpos.GetGpo(2).Mode = GpoMode.Pulsed;
                    rs.Gpos.GetGpo(2).GpoPulseDurationMsec = 300;
                    rs.Gpos.GetGpo(3).Mode = GpoMode.Pulsed;
                    rs.Gpos.GetGpo(3).GpoPulseDurationMsec = 300;
                }
                else
                {
                    rs.Gpos.GetGpo(1).Mode = GpoMode.Normal;
                    rs.Gpos.GetGpo(2).Mode = GpoMode.Normal;
                    rs.Gpos.GetGpo(3).Mode = GpoMode.Normal;
                }

                rs.AutoStart.Mode = sets.Get<AutoStartMode>("AutoStartMode", AutoStartMode.Periodic);
                // In GPI trigger mode, reading starts when input 1 goes high.
                if (rs.AutoStart.Mode == AutoStartMode.GpiTrigger)
                {
                    rs.AutoStart.GpiPortNumber = 1;
                    rs.AutoStart.GpiLevel = true;
                }
                rs.AutoStart.PeriodInMs = sets.Get<uint>("AutoStartPeriod", 500);
                rs.AutoStop.Mode = sets.Get<AutoStopMode>("AutoStopMode", AutoStopMode.Duration);
                rs.AutoStop.DurationInMs = sets.Get<uint>("AutoStopDuration", 500);

                rs.Keepalives.Enabled = true;
                rs.Keepalives.EnableLinkMonitorMode = true;
                rs.Keepalives.LinkDownThreshold = sets.Get<ushort>("KeepalivesLost", 2);
                rs.Keepalives.PeriodInMs = sets.Get<uint>("KeepalivePeriod", 1000);

                rs.Session = sets.Get<ushort>("Session", 0);
                rs.SearchMode = sets.Get<SearchMode>("SearchMode", SearchMode.DualTarget);

                // "off" disables a port; any other value is read as a double in dBm, e.g. "30"
                // gives 30 dBm.
                foreach (var antCfg in rs.Antennas)
                {
                    if (sets.Get<string>("AntennaPower" + antCfg.PortNumber, "off") == "off")
                    {
                        antCfg.IsEnabled = false;
                    }
                    else
                    {
                        antCfg.TxPowerInDbm = sets.Get<double>("AntennaPower" + antCfg.PortNumber, 31.5);
                        antCfg.IsEnabled = true;
                    }

                    // "MaxSensivity" keeps maximum sensitivity; any other value is read as an int
                    // in dBm, e.g. "-60".
                    if (sets.Get<string>("AntennaSens" + antCfg.PortNumber, "MaxSensivity") == "MaxSensivity")
                    {
                        antCfg.MaxRxSensitivity = true;
                    }
                    else
                    {
                        antCfg.MaxRxSensitivity = false;
                        antCfg.RxSensitivityInDbm = sets.Get<int>("AntennaSens" + antCfg.PortNumber, -55);
                    }
                }
                
                reader.ApplySettings(rs);

                // Driven high only after ApplySettings has put the outputs into Normal mode,
                // giving the inverted idle level.
                if (GpoInverted)
                {
                    reader.SetGpo(1, true);
                    reader.SetGpo(2, true);
                    reader.SetGpo(3, true);
                }
            }
            catch (Exception ex)
            {
                OnLog(ex.Message);
                // Any failure during connect or configuration is logged and marks the block
                // Failed; no exception escapes.
                RunState = RunStates.Failed;
                return;
            }
            OnLog("Reconnected " + BlockIndex);

        }

        public override void StopReader()
        {
            OnLog("Begin Stop");
            
            // Marked Failed first, so IsAlive and callers see the reader as down while it stops.
            RunState = RunStates.Failed;
            if (reader != null)
            {
                OnLog("Try Stop");
                try
                {
                   // Errors from Stop are logged, and Disconnect still runs.
                   reader.Stop();                   
                }
                catch(Exception ex) {
                        OnLog("Try stop error: " + ex.Message);
                }
                reader.Disconnect();
                reader = null;
            }
            OnLog("End Stop");
        }

        public override int MaxGpo()
        {
            return 3;
        }

        public override void PulseGpo(int GpoId)
        {
            if (GpoId > MaxGpo())
            {
                OnLog("Unsupported Gpo index! GPO" + GpoId);
                return;
            }

            try

            {
                OnLog("Gpo reader check");
                // Without a connected reader the call only logs and does nothing.
                if (reader != null)
                {

                    if (!GpoInverted)
                    {

                        OnLog("Gpo pulse");
                        reader.SetGpo((ushort)GpoId, true);
                    }
                    else
                    {
                        OnLog("Gpo pulse invert");
                        reader.SetGpo((ushort)GpoId, false);

                        // The output stays low for 100 ms, and the calling thread is blocked for
                        // that time.
                        Thread.Sleep(100);

                        reader.SetGpo((ushort)GpoId, true);
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog("Gpo fail:" + ex.Message);
            }

        }
        protected void OnReaderStarted(ImpinjReader reader, ReaderStartedEvent e)
        {
            // Logs only on the change into Running, not on every start.
            if (RunState != RunStates.Running)
            {
                OnLog("Reader Started");
            }
            RunState = RunStates.Running;
        }
        protected void OnTagsReported(ImpinjReader sender, TagReport report)
        {            
            if (report.Tags.Count == 0) return;

            try
            {

                // Reads are processed under rootlock, the same lock the aggregator thread uses, so
                // the two paths never send at once.
                lock(rootlock)
                {
                    ProcessReads(report.Tags);
                }

                OnLog("OnTags " + report.Tags.Count);
            }
            catch(Exception ex)
            {
                OnLog("Error on parsing: " +  ex.Message);
            }
        }

        protected void TagOpComplete(ImpinjReader reader, TagOpReport report)
        {
            if (report.Results.Count == 0) return;

            foreach (TagOpResult result in report.Results)
            {
                // Only successful read results are queued; failed reads and other op kinds are
                // dropped.
                if ((result is TagReadOpResult) && ((result as TagReadOpResult).Result == ReadResultStatus.Success))
                {
                    tags.Push(result as TagReadOpResult);
                }
            }
        }
        void ProcessReads(List<Tag> tags)
        {
            
            // All reads in one batch share one timestamp.
            DateTime dtr = DateTime.Now;
            foreach (var tag in tags)
            {
                // SDK ports are 1-based and outputs are 0-based, so port 1 maps to output 0;
                // IsMappedOut decides whether that output takes the read.
                int InAnt = tag.AntennaPortNumber - 1;
                
                if (IsMappedOut(InAnt))
                {
                    // With FastID on, reads lacking FastID data are skipped so that every sent
                    // read has a TID.
                    if (!IsFastID || tag.IsFastIdPresent)
                    {
                        TagReadInfo rtag = new TagReadInfo
                        {
                            DateRead = dtr,
                            AntennaPort = InAnt + 1,
                            ReaderBlockId = BlockIndex,
                            Rssi = tag.PeakRssiInDbm,
                            Epc = tag.Epc.ToHexString().ToUpper(),
                            Tid = IsFastID ? tag.Tid.ToHexString().ToUpper() : "",
                            reader = this
                        };
                        SendToOut(InAnt, rtag);
                    }
                }
            }

            
            // Sending is flushed once per batch, after all tags have been queued to their outputs.
            FlushSend();
        }

        void ProcessOps(TagReadOpResult[] ops)
        {
            DateTime dtr = DateTime.Now;
            foreach (var op in ops)
            {

                Tag tag = op.Tag;
                int InAnt = tag.AntennaPortNumber - 1;
                           if (IsMappedOut(InAnt))
                {
                    if (!IsFastID || tag.IsFastIdPresent)
                    {
                        string reservedMb = "";
                        if (ReadReserved)
                        {
                            reservedMb = op.Data.ToHexString();                            
                            
                            // A result that is not exactly 8 hex characters (two words) is
                            // skipped, and the loop moves on to the next op.
                            if (reservedMb.Length != 8) continue;
                        }

                        TagReadInfo rtag = new TagReadInfo
                        {
                            DateRead = dtr,
                            AntennaPort = InAnt + 1,
                            ReaderBlockId = BlockIndex,
                            Rssi = tag.PeakRssiInDbm,
                            Epc = tag.Epc.ToHexString().ToUpper(),
                            Tid = IsFastID ? tag.Tid.ToHexString().ToUpper() : "",
                            reader = this
                        };
                        if (ReadReserved) 
                        {
                            // Creates the dictionary only when it is missing, then stores the
                            // reserved words under "Reserved".
                            if (rtag.stringSource == null) rtag.stringSource = new Dictionary<string,string>();
                            rtag.stringSource["Reserved"] = reservedMb;
                        }

                        SendToOut(InAnt, rtag);
                    }
                }
            }

            FlushSend();
        }

        protected void OnConnectionLost(ImpinjReader reader)
        {
            // Only marks the state; reconnecting is left to callers of ReconnectReader.
            RunState = RunStates.Failed;
            OnLog("Connection Lost");
        }
        protected void OnKeepAliveMessage(ImpinjReader reader)
        {
            LastAliveMessage =  DateTime.Now;
            OnLog("Alive");
        }

        public override string Caption()
        {
            // Needs Init to have stored settings.
            return settings.Get<string>("Name", "Unknown");
        }

        public override int InCount()
        {
            return 0;
        }

        public override int OutCount()
        {
            // One output per antenna port, matching the four AntennaName entries set up in Init.
            return 4;
        }


    };
}
