/*
 * Connects a Speedway R220 RFID reader through the Impinj Octane SDK and turns its tag reads into
 * TagReadInfo records, sent to one output per antenna. FImpinj220 is the plugin factory: it
 * unpacks embedded resources and creates one Impinj220 per block id. Init reads the settings,
 * ReconnectReader connects, checks the license and model and applies reader settings, and IsAlive
 * then judges the link from keepalive times. Reads take one of two paths: batch reports handled
 * directly in OnTagsReported, or reserved-memory op results queued by TagOpComplete and drained by
 * a background thread. Both paths hold rootlock while emitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;

using ExportPluginsTypes;

using BRIVONEX;
using BRIVONEX.Settings;

using RfidNavigator;
using Impinj.OctaneSdk;

using BRIVONEX.AsyncData;

namespace ReaderImpinj220
{
    public class FImpinj220 : ARfidPluginFabric
    {
		static public bool Inited = false;
        /// <summary>
        /// When Inited is false, the constructor opens the embedded zip resource and passes its
        /// stream to UncompressResources. When Inited is true, it does nothing.
        /// </summary>
        public FImpinj220() {
			if (Inited) return;
            Stream r = typeof(FImpinj220).Assembly.GetManifestResourceStream("ReaderImpinj220.Res.static.zip");
            UncompressResources(r);
        }

        /// <summary>
        /// Each call returns a new, unconnected reader bound to the given block id. Init and
        /// ReconnectReader must run before it reports tags.
        /// </summary>
        public override ExportPluginsTypes.IRfidPortalReader CreateReader(int BlockId) {
            return new Impinj220(BlockId);
        }

        public override string PluginName() { return "impinj220"; }
    }

    public class Impinj220 : ARfidPortalReader
    {
        int BlockIndex;
        ISettingsHolder settings;

        public ImpinjReader reader;
        /// <summary>
        /// Queue between TagOpComplete, which runs on the SDK event thread, and the aggregator
        /// thread. It is filled only when ReadReserved is on.
        /// </summary>
        AsyncPipe<TagReadOpResult> tags = new AsyncPipe<TagReadOpResult>();
        Func<string, bool> lic;

        /// <summary>
        /// Starts at construction time and is refreshed by every keepalive and every reconnect.
        /// IsAlive measures link age from it.
        /// </summary>
        DateTime LastAliveMessage = DateTime.Now;
        /// <summary>
        /// Period (ms) and Mult (lost keepalives allowed) stay zero until ReconnectReader reads
        /// them. Until then, IsAlive's tolerance window is zero.
        /// </summary>
        uint Period;
        ushort Mult;

        bool IsFastID;
        bool ReadReserved;

        bool GpoInverted;

        Thread tagAggregator;

        public Impinj220(int BlockId) {
            this.BlockIndex = BlockId;

            // The aggregator thread starts in the constructor and loops until OnDelete. It is a
            // background thread so it does not block shutdown.
            tagAggregator = new Thread(DoReceiveGroupTags);
            tagAggregator.IsBackground = true;
            tagAggregator.Name = "Impinj220 tagAggregator";
            tagAggregator.Start();

        }

        /// <summary>
        /// Drains the whole queue about every 200 ms, so op results that arrive together are
        /// emitted as one batch with one FlushSend. An exception is logged and followed by a 2 s
        /// pause, and the loop then continues rather than ending the thread.
        /// </summary>
        protected void DoReceiveGroupTags() {
            while (true) {
                try {

                    TagReadOpResult[] _reads = tags.PopAll();
                    if (_reads.Length > 0) {
                        lock (rootlock) {
                            ProcessOps(_reads);

                            OnLog("OnTags " + _reads.Length);

                        }
                    }
                    Thread.Sleep(200);
                } catch (Exception E) { OnLog("Error on parsing: " + E.Message); Thread.Sleep(2000); }
            }
        }

        public override void OnDelete() {
            tagAggregator.Abort();
        }

        /// <summary>
        /// Apart from the antenna names stored in ant, the values read here are discarded.
        /// ReconnectReader reads the same keys again when it builds the reader settings, and Update
        /// runs only after every key has been read.
        /// </summary>
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller) {
            this.lic = licCheck;

            settings.Get("ConnectTimeout", 10000);

            settings.Get("ReaderMode", ReaderMode.AutoSetDenseReader);


            settings.Get("AutoStartMode", AutoStartMode.Immediate);
            settings.Get("AutoStartPeriod", (uint)500);

            settings.Get("AutoStopMode", AutoStopMode.Duration);
            settings.Get("AutoStopDuration", (uint)1000);

            settings.Get("KeepalivesLost", (ushort)2);
            settings.Get("KeepalivePeriod", (uint)1000);

            settings.Get("UseFastID", false);
            settings.Get("ReadReserved", false);

            settings.Get("ReportMode", ReportMode.BatchAfterStop);

            settings.Get("Session", (ushort)0);
            settings.Get("SearchMode", SearchMode.DualTarget);

            // Ports run from 1 to AntennaCount, while ant is indexed from 0. With the default,
            // port 2 is named "Antenna 2".
            for (int i = 1; i <= AntennaCount; i++) {
                ant[i-1] = settings.Get("AntennaName" + i, AntennaDefaultNames + i);
                settings.Get("AntennaPower" + i, AntennaPowerDefaultNames);
                settings.Get("AntennaSens" + i, AntennaSensDefaultNames);
            }

            settings.Update();

            this.settings = settings;
        }
		protected const int AntennaCount = 2;
		/// <summary>
		/// An antenna whose power setting equals this text is disabled. Any other value is read as
		/// a transmit power in dBm.
		/// </summary>
		protected const string AntennaPowerDefaultNames = "off";
		/// <summary>
		/// A sensitivity setting equal to this text selects maximum receive sensitivity. Any other
		/// value is read as a sensitivity in dBm.
		/// </summary>
		protected const string AntennaSensDefaultNames = "MaxSensivity";
		protected const string AntennaDefaultNames = "Antenna ";

        public override int BlockId() { return BlockIndex; }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p) {
            throw new NotSupportedException();
        }

        bool IsPast(DateTime Date) {
            return (Date < DateTime.Now);
        }

		/// <summary>
		/// Returns false if there is no reader, if it is disconnected, or if the last keepalive is
		/// older than Period*2*Mult ms. For example, Period 1000 and Mult 2 allow 4000 ms. A false
		/// result also sets RunState to LinkError, but a true result leaves RunState unchanged.
		/// </summary>
		public override bool IsAlive() {
            
			bool isAliveFlag = true;
			if ((this.reader == null) || (!this.reader.IsConnected)) {
                isAliveFlag = false;
            }
            
			isAliveFlag &= !IsPast(LastAliveMessage.AddMilliseconds(Period * 2 * Mult));

            if (!isAliveFlag) this.RunState = RunStates.LinkError;
            
            return isAliveFlag;
        }

        /// <summary>
        /// Replaces any existing SDK reader with a new connection. RunState is Dead while this
        /// runs, becomes LinkError on any failure, and only OnReaderStarted sets it to Begin
        /// afterwards.
        /// </summary>
        public override void ReconnectReader() {
            ISettingsHolder sh = this.settings;
            OnLog("try reconnect " + BlockIndex);
            this.RunState = RunStates.Dead;
            var _address = this.settings.Get("Address", "NoAddress");
            OnLog("CurrentAddress: " + _address);
            // The reachability check runs before any teardown, so an unreachable host leaves the
            // previous reader object in place.
            if (!NetProcessor.IsHostAccessible(sh.Get("Address", ""))) { this.RunState = RunStates.LinkError; return; }
            try {
                #region Stop

                if (this.reader != null) {
                    OnLog("Try Stop");
                    // Handlers are detached before Disconnect so that events from the old reader,
                    // such as ConnectionLost, cannot change the state of this block.
                    try {
                        reader.TagsReported -= OnTagsReported;
                        reader.ConnectionLost -= OnConnectionLost;
                        reader.KeepaliveReceived -= OnKeepAliveMessage;
                        reader.ReaderStarted -= OnReaderStarted;
                        reader.TagOpComplete -= TagOpComplete;
                    } catch (Exception E) { OnLog("Try stop error: " + E.Message); }

                    reader.Disconnect();
                    reader = null;
                }
                // Resetting the timestamp gives the new connection a full keepalive window before
                // IsAlive can fail it.
                LastAliveMessage = DateTime.Now;
                #endregion

                #region Connect
                reader = new ImpinjReader();
                reader.ConnectionLost += OnConnectionLost;
                reader.KeepaliveReceived += OnKeepAliveMessage;
                reader.ReaderStarted += OnReaderStarted;

                reader.ConnectTimeout = sh.Get("ConnectTimeout", 10000);
                reader.Connect(sh.Get("Address", ""));
                #endregion

                #region licensing
                FeatureSet _f = reader.QueryFeatureSet();
                string srl = _f.SerialNumber;
                bool _IsValid = lic(srl);

                OnLog("Reader serial: " + srl);



                // The reader is kept only if lic accepts its serial number, it reports exactly
                // AntennaCount antennas, and its model name matches exactly. Otherwise it is
                // disconnected and dropped.
                if (!_IsValid || (_f.AntennaCount != AntennaCount) || (_f.ModelName != "Speedway R220")) {
                    OnLog("not licensed reader " + BlockIndex);
                    if (_IsValid) OnLog("error in reader model");
                    reader.Disconnect();
                    reader = null;

                    RunState = RunStates.LinkError;

                    return;
                }


                #endregion

                #region apply settings

                Settings _settings = reader.QueryDefaultSettings();
                _settings.ReaderMode = sh.Get("ReaderMode", ReaderMode.AutoSetDenseReader);

                _settings.Report.IncludeAntennaPortNumber = true;
                _settings.Report.IncludeSeenCount = false;


                _settings.Report.IncludeFastId = sh.Get("UseFastID", false);
                _settings.Report.IncludePeakRssi = true;

                // This frequency is later replaced by the assignment below, so 867.5 MHz is the
                // value that ApplySettings receives.
                _settings.TxFrequenciesInMhz = new List<double> { 866.9 };


                IsFastID = sh.Get("UseFastID", false);
                _settings.Report.IncludeFastId = IsFastID;

                ReadReserved = sh.Get("ReadReserved", false);
                // Reserved-memory reads come back as op results rather than tag reports. This mode
                // therefore subscribes TagOpComplete instead of TagsReported, and it forces
                // Individual reporting whatever ReportMode says.
                if (ReadReserved) {
                    _settings.Report.OptimizedReadOps.Clear();
                    reader.TagOpComplete += TagOpComplete;
                    _settings.Report.Mode = ReportMode.Individual;
                } else {
                    reader.TagsReported += OnTagsReported;
                    _settings.Report.Mode = sh.Get("ReportMode", ReportMode.BatchAfterStop);
                }



                TagReadOp readReservedOp = null;

                if (ReadReserved) {
                    // Reads two 16-bit words from the start of the reserved bank. That is 32 bits,
                    // or 8 hex digits, which is the length ProcessOps requires.
                    readReservedOp = new TagReadOp
                    {
                        MemoryBank = MemoryBank.Reserved,
                        WordPointer = 0,
                        WordCount = 2,
                        AccessPassword = TagData.FromHexString("00000000") //Account My default password of 0

                    };
                    _settings.Report.OptimizedReadOps.Add(readReservedOp);

                }

                _settings.TxFrequenciesInMhz = new List<double> { 867.5 };

                Mult = settings.Get("KeepalivesLost", (ushort)2);
                Period = settings.Get("KeepalivePeriod", (uint)1000);

                GpoInverted = sh.Get("GpoInvert", false);

                // In normal mode, each output is pulsed for 200 ms by the reader when PulseGpo
                // sets it high. In inverted mode, the outputs are plain levels driven by the host.
                if (!GpoInverted) {
                    _settings.Gpos.GetGpo(1).Mode = GpoMode.Pulsed;
                    _settings.Gpos.GetGpo(1).GpoPulseDurationMsec = 200;
                    _settings.Gpos.GetGpo(2).Mode = GpoMode.Pulsed;
                    _settings.Gpos.GetGpo(2).GpoPulseDurationMsec = 200;

                    _settings.Gpos.GetGpo(3).Mode = GpoMode.Pulsed;
                    _settings.Gpos.GetGpo(3).GpoPulseDurationMsec = 200;
                } else {
                    _settings.Gpos.GetGpo(1).Mode = GpoMode.Normal;
                    _settings.Gpos.GetGpo(2).Mode = GpoMode.Normal;
                    _settings.Gpos.GetGpo(3).Mode = GpoMode.Normal;
                }


                _settings.AutoStart.Mode = sh.Get("AutoStartMode", AutoStartMode.Periodic);
                _settings.AutoStart.PeriodInMs = sh.Get("AutoStartPeriod", (uint)500);

                // Under a GPI trigger, reading starts when GPI port 1 goes high.
                if (_settings.AutoStart.Mode == AutoStartMode.GpiTrigger) {
                    _settings.AutoStart.GpiPortNumber = 1;
                    _settings.AutoStart.GpiLevel = true;
                }

                _settings.AutoStop.Mode = sh.Get("AutoStopMode", AutoStopMode.Duration);
                _settings.AutoStop.DurationInMs = sh.Get("AutoStopDuration", (uint)500);

                // In link monitor mode, the reader treats the link as down after LinkDownThreshold
                // keepalives go unanswered. Keepalives arriving here refresh LastAliveMessage.
                _settings.Keepalives.Enabled = true;
                _settings.Keepalives.EnableLinkMonitorMode = true;
                _settings.Keepalives.LinkDownThreshold = sh.Get("KeepalivesLost", (ushort)2);
                _settings.Keepalives.PeriodInMs = sh.Get("KeepalivePeriod", (uint)1000);

                _settings.Session = sh.Get("Session", (ushort)0);
                _settings.SearchMode = sh.Get("SearchMode", SearchMode.DualTarget);

                // Antenna settings are looked up by the SDK's own port numbers, so the keys match
                // those written in Init.
                foreach (AntennaConfig _ant in _settings.Antennas) {
                    if (sh.Get("AntennaPower" + _ant.PortNumber, AntennaPowerDefaultNames) == AntennaPowerDefaultNames) {
                        _ant.IsEnabled = false;
                    } else {
                        _ant.TxPowerInDbm = sh.Get("AntennaPower" + _ant.PortNumber, 31.5);
                        _ant.IsEnabled = true;
                    }
                    if (sh.Get("AntennaSens" + _ant.PortNumber, AntennaSensDefaultNames) == AntennaSensDefaultNames) {
                        _ant.MaxRxSensitivity = true;
                    } else {
                        _ant.MaxRxSensitivity = false;
                        _ant.RxSensitivityInDbm = sh.Get("AntennaSens" + _ant.PortNumber, -55);
                    }

                }

                reader.ApplySettings(_settings);


                // Inverted outputs rest high. They can be set only after ApplySettings has put
                // them in Normal mode.
                if (this.GpoInverted) {
                    this.reader.SetGpo(1, true);
                    this.reader.SetGpo(2, true);
                    this.reader.SetGpo(3, true);
                }

                #endregion
                OnLog("Reconnected " + BlockIndex);
				
            } catch (Exception e) { OnLog(e.Message); this.RunState = RunStates.LinkError; }
        }

        /// <summary>
        /// Marks the block as LinkError before stopping. A Stop failure is only logged, and
        /// disconnect still follows.
        /// </summary>
        public override void StopReader() {
            OnLog("Begin Stop");
            this.RunState = RunStates.LinkError;
            if (this.reader != null) {
                OnLog("Try Stop");
                try {
                    reader.Stop();
                } catch (Exception E) { OnLog("Try stop error: " + E.Message); }

                reader.Disconnect();
                reader = null;
            }
            OnLog("End Stop");
        }

        public override int MaxGpo() { return 3; }

        /// <summary>
        /// In normal mode, setting the output high is enough, because the reader ends the pulse
        /// after 200 ms. In inverted mode, the output is driven low for 100 ms and then high again,
        /// which blocks the calling thread for that time. Errors are logged, not thrown.
        /// </summary>
        public override void PulseGpo(int GpoId) {
            if (GpoId > this.MaxGpo()) { this.OnLog("Unsupported Gpo index! GPO" + GpoId); return; }
            try {
                {
                    this.OnLog("Gpo reader check");
                    if (this.reader != null) {
                        if (!GpoInverted) {
                            this.OnLog("Gpo pulse");
                            reader.SetGpo((ushort)GpoId, true);
                        } else {
                            this.OnLog("Gpo pulse invert");
                            reader.SetGpo((ushort)GpoId, false);

                            Thread.Sleep(100);

                            reader.SetGpo((ushort)GpoId, true);

                        }
                    }
                }

            } catch (Exception E) { OnLog("Gpo fail:" + E.Message); }
        }

        /// <summary>
        /// Logs only when entering Begin from another state, so repeated start events do not flood
        /// the log.
        /// </summary>
        protected void OnReaderStarted(ImpinjReader reader, ReaderStartedEvent e) {
            if (this.RunState != RunStates.Begin) {
                OnLog("Reader Started" );
            }
            this.RunState = RunStates.Begin;


        }

        /// <summary>
        /// Runs on the SDK event thread. rootlock keeps it from emitting at the same time as the
        /// aggregator thread.
        /// </summary>
        protected void OnTagsReported(ImpinjReader sender, TagReport report) {
            if (report.Tags.Count == 0) return;
            try {
                lock (rootlock) {
                    ProcessReads(report);
                }
                OnLog("OnTags " + report.Tags.Count);
            } catch (Exception E) { 
                OnLog("Error on parsing: " + E.Message); 
            }
        }
        /// <summary>
        /// Only successful read-op results are queued. Failed reads and other op kinds are dropped
        /// before ProcessOps ever sees them.
        /// </summary>
        protected void TagOpComplete(ImpinjReader reader, TagOpReport report) {
            if (report.Results.Count == 0) return;
            foreach (TagOpResult _result in report.Results) {
                if ((_result is TagReadOpResult) && (((_result as TagReadOpResult).Result) == ReadResultStatus.Success)) {
                    tags.Push(_result as TagReadOpResult);
                }
            }


        }
        void ProcessReads(TagReport report) {
            // All reads in one report share a single timestamp taken on arrival, not the time each
            // tag was seen.
            DateTime RecDate = DateTime.Now;

            foreach (Tag t in report) {
                // The reader numbers antenna ports from 1, while outputs are indexed from 0. Reads
                // on ports that are not mapped to an output are skipped, and with FastID on, so are
                // reads without a TID.
                int aport = t.AntennaPortNumber - 1;
                if (!IsMappedOut(aport)) continue;
                if (IsFastID && (!t.IsFastIdPresent)) continue;

                TagReadInfo r = new TagReadInfo {
                    DateRead = RecDate,
                    AntennaPort = aport + 1,
                    ReaderBlockId = this.BlockIndex,
                    Rssi = t.PeakRssiInDbm,
                    Epc = t.Epc.ToHexString().ToUpper(),
                    Tid = (this.IsFastID ? t.Tid.ToHexString().ToUpper() : ""), 
                    reader = this
                };
                SendToOut(aport, r);

            }
            // One flush per report, after every read has been routed.
            FlushSend();

        }

        /// <summary>
        /// Follows the same port and FastID filtering as ProcessReads, and also attaches the
        /// reserved-memory words.
        /// </summary>
        void ProcessOps(TagReadOpResult[] ops) {
            DateTime RecDate = DateTime.Now;

            foreach (TagReadOpResult _read in ops) {
                Tag t = _read.Tag;
                int aport = t.AntennaPortNumber - 1;


                if (!IsMappedOut(aport)) continue;
                if (IsFastID && (!t.IsFastIdPresent)) continue;

                string reserved = "";
                if (ReadReserved) {
                    reserved = _read.Data.ToHexString();

                    // Results whose reserved data is not exactly 8 hex digits are skipped. Unlike
                    // Epc and Tid, the kept value is not uppercased.
                    if (reserved.Length != 8) continue;
                }

                TagReadInfo r = new TagReadInfo {
                    DateRead = RecDate,
                    AntennaPort = aport + 1,
                    ReaderBlockId = this.BlockIndex,
                    Rssi = t.PeakRssiInDbm,
                    Epc = t.Epc.ToHexString().ToUpper(),
                    Tid = (this.IsFastID ? t.Tid.ToHexString().ToUpper() : ""),
                    reader = this
                };
                if (ReadReserved) {
                    // Adds the reserved words under the "Reserved" key, creating the dictionary if
                    // the record has none.
                    if (r.stringSource == null) r.stringSource = new Dictionary<string, string>();
                    r.stringSource["Reserved"] = reserved;

                }
                SendToOut(aport, r);

            }
            FlushSend();
        }

        /// <summary>
        /// Only marks the state. Recovery is left to whoever calls ReconnectReader.
        /// </summary>
        protected void OnConnectionLost(ImpinjReader reader) {
            this.RunState = RunStates.LinkError;
            OnLog("Connection Lost");
        }
        protected void OnKeepAliveMessage(ImpinjReader reader) {
            this.LastAliveMessage = DateTime.Now;
            OnLog("Alive");
        }
        public override string Caption() {
            return settings.Get("Name", "Unknown");
        }
        public override int InCount() { return 0; }
        /// <summary>
        /// One output per antenna, matching the zero-based port index used by SendToOut.
        /// </summary>
        public override int OutCount() { return AntennaCount; }


    }
}
