/*
 * Wraps RfidReader as a portal reader block for the plugin host. The constructor starts three
 * background loops that live as long as the object: a ping loop, a tag forwarder that runs every
 * readPeriod ms, and a watchdog that rebuilds the connection when the device goes silent. Init
 * stores settings after a licence check. ReconnectReader connects, configures the device, checks a
 * per-device licence hash and starts inventory. rootlock serialises tag forwarding, GPO pulses,
 * forced reconnects and Disconnect.
 */
using BRIVONEX.Settings;
using ObbeRen.api;
using ObbeRen.sdk;
using ExportPluginsTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ReaderObbeRen
{
    public class ObbeRen : ARfidPortalReader
    {

        private int BlockIndex;
        private ISettingsHolder settings;
        protected Thread aliveChecker;
        protected Thread tagAggregator;
        protected Thread forceReconnector;

        private RfidReader rfidReader;
        private Func<string, bool> lic;

        /// <summary>
        /// Aborts the three loops before stopping the reader, so none of them can restart it during
        /// teardown.
        /// </summary>
        public override void OnDelete()
        {
            aliveChecker.Abort();
            tagAggregator.Abort();
            forceReconnector.Abort();
            StopReader();
        }

        private object alivelock = new object();
        /// <summary>
        /// IsAlive reports false once this is more than 20 s old.
        /// </summary>
        protected DateTime LastAliveMessage = DateTime.Now;
        /// <summary>
        /// Gates DoCheckAlive. ReconnectReader sets it only after a full successful start;
        /// StopReader and Disconnect reset it.
        /// </summary>
        protected ManualResetEvent needAlive = new ManualResetEvent(false);
        /// <summary>
        /// Filled from OnTagRead on the reader's threads and drained in batches by
        /// DoReceiveGroupTags.
        /// </summary>
        protected BRIVONEX.AsyncData.AsyncPipe<TagReadInfo> tags = new BRIVONEX.AsyncData.AsyncPipe<TagReadInfo>();
        /// <summary>
        /// 100 ms until Init replaces it with ReadPeriod, which defaults to 200.
        /// </summary>
        private int readPeriod = 100;

        /// <summary>
        /// The loops start before Init. DoCheckAlive blocks on needAlive and DoForcedReconnects
        /// waits for RunStates.Runned, so neither touches settings before a successful connect.
        /// </summary>
        public ObbeRen(int BlockId)
        {
            BlockIndex = BlockId;

            aliveChecker = new Thread(DoCheckAlive);
            aliveChecker.IsBackground = true;
            aliveChecker.Name = "ObbeRen Alive Check";
            aliveChecker.Start();

            tagAggregator = new Thread(DoReceiveGroupTags);
            tagAggregator.IsBackground = true;
            tagAggregator.Name = "ObbeRen tagAggregator";
            tagAggregator.Start();

            forceReconnector = new Thread(DoForcedReconnects);
            forceReconnector.IsBackground = true;
            forceReconnector.Name = "ObbeRen ForceReconnects";
            forceReconnector.Start();
        }


        public override void Init(ISettingsHolder cfg, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;
            // Without a licence, settings stays null, and ReconnectReader and DoCheckAlive would
            // then fail on it; Caption gives "Unknown".
            if (!lic("ObbeRen"))
                return;

            var pingTimeout = cfg.Get("PingTimeout", 200); //Waiting time when polling device by network
            readPeriod = cfg.Get("ReadPeriod", 200);  //Reading period in msec
            var port = cfg.Get("TcpPort", 8888);    //Port number
            var rfLink = cfg.Get<RfLink>("RFLink", default(RfLink));  //DB_Tariff_RF	0:GJB7377.1-2004 1:ISO18000-6B 2:ISO18000-6C

#pragma warning disable 0612
            var multiMode = cfg.Get<MultiReadMode>("MultiReadMode", MultiReadMode.NormalInventory);    //Multiple tag reading mode                                          

            // Only names are stored here, in ant[0] to ant[7]; per-antenna power is read again
            // from settings in SetupReader.
            for (int x = 1; x <= 8; x++) //8 configurable tag reader antennas
            {
                ant[x - 1] = cfg.Get("AntennaName" + x, "Antenna " + x);

                var antennaPower = cfg.Get("AntennaPower" + x, "off"); //DB_Ant# Off:"off" Not 0:dBm (Value from 10 to 30)

            };
#pragma warning restore 0612

            cfg.Update();
            settings = cfg;
        }

        public override int BlockId()
        {
            return BlockIndex;
        }


        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            throw new NotSupportedException(cmdName);
        }

        protected bool CanConnect(string ReaderName)
        {
            return RfidNavigator.NetProcessor.IsHostAccessible(ReaderName);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes. ReconnectReader formats the first 8 bytes with BitConverter,
        /// giving a string like "AA-BB-...", 23 characters long.
        /// </summary>
        private static byte[] GetHash(string TextData)
        {
            using (var hasher = new System.Security.Cryptography.SHA256CryptoServiceProvider())
                return hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(TextData));
        }

        public override void ReconnectReader()
        {
            // Drops any previous reader first, so at most one RfidReader belongs to this block.
            StopReader();

            string Address = settings.Get("Address", "NoAddress");
            OnLog("CurrentAddress: " + Address);

            RunState = RunStates.Connecting;
            try
            {
                if (!CanConnect(Address))
                    throw new Exception("Ping fail");

                // A 2000 ms timeout makes ReadSingleResp wait 2.2 s by default. DoForcedReconnects
                // builds its reader with 200 ms instead.
                rfidReader = new RfidReader(Address,
                    settings.Get<ushort>("TcpPort", 8888),
                    TimeSpan.FromMilliseconds(2000),
                    settings.Get("ReadReserv", false),
                    settings.Get("ReservReadPrefix", "304DB75F196"));
                OnLog("Connect");
                rfidReader.Connect();

                OnLog("StopInventory");
                // The device is told to stop searching before configuration. No handler is
                // attached yet, so the stop event raised here reaches no one.
                rfidReader.StopInventory(true);
                OnLog("SetupReader");
                SetupReader();

                OnLog("GetDeviceID");
                // The licence key comes from the module id joined with the MAC for the address,
                // then hashed by GetHash.
                string deviceId = rfidReader.GetDeviceID() + RfidNavigator.NetProcessor.GetMac(Address);

                string hash = BitConverter.ToString(GetHash(deviceId), 0, 8);

                if (!lic(hash))
                    throw new Exception("not licensed reader " + hash);

                // Handlers are attached only after the licence passes, so errors during setup are
                // not reported through them, only through the catch below.
                rfidReader.OnReadErr += RfidReader_OnReadErr;
                rfidReader.OnConnectionLost += RfidReader_OnConnectionLost;

                rfidReader.OnTagRead += RfidReader_OnTagRead;
                OnLog("StartInventory");
                rfidReader.StartInventory();

                needAlive.Set();
                RunState = RunStates.Runned;
            }
            catch (Exception ex)
            {
                // Any failure leaves the block in RunStates.Error with no reader, and the message
                // is logged.
                StopReader();
                OnLog("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Setup reader settings by Settings
        /// DB_Tariff_RF	0:GJB7377.1-2004 1:ISO18000-6B 2:ISO18000-6C
        /// DB_Multi	Multiple label mode.
        /// DB_Power# Off:"off" Not 0:dBm (Value from 10 to 30)
        /// 
        /// </summary>
        private void SetupReader()
        {
            OnLog("GetRFLink");
            var prevRfLink = rfidReader.GetRFLink();

            var rfLink = settings.Get<RfLink>("RFLink", default(RfLink));  //DB_Tariff_RF	0:GJB7377.1-2004 1:ISO18000-6B 2:ISO18000-6C

            Thread.Sleep(200);
            OnLog("SetRFLink");
            // The RF link is written only when it differs from the device's current value.
            if (prevRfLink != rfLink)
                rfidReader.SetRFLink(rfLink);  //DB_Tariff_RF	0:GJB7377.1-2004 1:ISO18000-6B 2:ISO18000-6C    

            OnLog("GetMultiMode");
            var preMode = rfidReader.GetMultiMode();
            Thread.Sleep(200);
            var multiMode = settings.Get<MultiReadMode>("MultiReadMode", MultiReadMode.NormalInventory);    //Multiple tag reading mode                                          
            OnLog("SetMultiMode");
            if (preMode != multiMode)
                rfidReader.SetMultiMode(multiMode);    //Multiple tag reading mode    

            Thread.Sleep(200);
            OnLog("GetPowers");
            var ps = rfidReader.GetPowers();//max
            var existsAnts = new HashSet<byte>(rfidReader.GetEnabledAntennas());

            bool powerChanged = false;
            var AntEnabled = new List<byte>();
            foreach (var p in ps)
            {
                var powerName = "AntennaPower" + p.Number;
                // "off" gives power 0 and leaves the antenna out of AntEnabled; any other value is
                // read as a double. Example: AntennaPower3 = "27" sets antenna 3 to 27 and enables
                // it. Only antennas the device reported in ps are considered.
                double power = settings.Get(powerName, "off") == "off" ? 0 : settings.Get(powerName, 0.0);
                if (settings.Get(powerName, "off") != "off")
                    AntEnabled.Add(p.Number);

                if (power != p.Power)
                {
                    powerChanged = true;
                    p.Power = power;
                }
            }

            Thread.Sleep(200);
            OnLog("SetEnabledAntennas " + string.Join(", ", AntEnabled));
            // Enabled antennas are sent before powers, and SetPowers then writes every reported
            // antenna, including disabled ones at 0.
            rfidReader.SetEnabledAntennas(AntEnabled.ToArray());

            Thread.Sleep(300);
            OnLog("SetPowers " + string.Join(", ", ps.Select(x => x.Power)));
            rfidReader.SetPowers(ps);
            Thread.Sleep(300);
        }


        private void RfidReader_OnTagRead(TagInfo info)
        {
            var tag = new TagReadInfo()
            {
                AntennaPort = info.AntNo,
                DateRead = DateTime.Now,
                Epc = info.Epc,
                Tid = info.Tid,
                ReadCount = 1,
                reader = this,
                Rssi = info.Rssi,
                ReaderBlockId = BlockIndex,
            };

            // Reserved is attached only when the reserved read produced a non-blank value.
            if (!string.IsNullOrWhiteSpace(info.Reserved))
            {
                if (tag.stringSource == null)
                    tag.stringSource = new Dictionary<string, string>();
                tag.stringSource["Reserved"] = info.Reserved;
            }

            tags.Push(tag);
        }

        private void RfidReader_OnConnectionLost()
        {
            // DoForcedReconnects acts only in Runned, so after this, recovery takes a
            // ReconnectReader call.
            RunState = RunStates.Error;
        }

        private void RfidReader_OnReadErr(RfidException err)
        {
            OnLog(err.ToString());
        }

        /// <summary>
        /// While needAlive is set, it pings every 500 ms and refreshes LastAliveMessage only on
        /// success.
        /// </summary>
        protected void DoCheckAlive()
        {
            while (true)
            {
                needAlive.WaitOne();
                if (RfidNavigator.NetProcessor.IsHostAccessible(settings.Get("Address", "CLOU"), settings.Get("PingTimeout", 200)))
                    lock (alivelock)
                        LastAliveMessage = DateTime.Now;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Checks every 15 s. If no frame of any kind arrived for over 15 s, it replaces the reader
        /// and restarts inventory, so silence is caught after roughly 15 to 30 s. SetupReader runs
        /// again only when over 2 minutes have passed since the last run here, counted from thread
        /// start. Connect and StartInventory failures are only logged.
        /// </summary>
        protected void DoForcedReconnects()
        {
            TimeSpan periodMax = TimeSpan.FromSeconds(15);
            TimeSpan unconfTimeMax = TimeSpan.FromMinutes(2);
            DateTime lastConf = DateTime.UtcNow;
            while (true)
            {

                // This waits until a connection is running. rfidReader can still be nulled by
                // Disconnect between this check and the next line; a missing reader counts as
                // just read.
                while (RunState != RunStates.Runned)
                    Thread.Sleep(500);
                var lastRead = rfidReader?.LastRead ?? DateTime.UtcNow;

                if (DateTime.UtcNow - lastRead > periodMax)
                {
                    // rootlock too, so a GPO pulse or Disconnect never sees a half-replaced reader.
                    lock (this)
                    lock (rootlock)
                    {
                        // continue leaves both locks and skips the 15 s sleep, going straight back
                        // to waiting for Runned.
                        if (RunState != RunStates.Runned)
                            continue;
                        try
                        {
                            OnLog("Long no reads - force reconnect");
                            try { rfidReader.StopInventory(false); }
                            catch (Exception ex) { OnLog("Fail to StopInventory for DoForcedReconnects! err:" + ex.Message); }
                            try { rfidReader.Disconnect(); }
                            catch (Exception ex) { OnLog("Fail to Disconnect for DoForcedReconnects! err:" + ex.Message); }

                            string Address = settings.Get("Address", "NoAddress");

                            rfidReader = new RfidReader(Address,
                                settings.Get<ushort>("TcpPort", 8888),
                                TimeSpan.FromMilliseconds(200),
                                settings.Get("ReadReserv", false),
                                settings.Get("ReservReadPrefix", "304DB75F196")
                                );
                            try { rfidReader.Connect(); }
                            catch (Exception ex) { OnLog("Fail to Connect for DoForcedReconnects! err:" + ex.Message); }

                            if (DateTime.UtcNow - lastConf > unconfTimeMax)
                            {
                                lastConf = DateTime.UtcNow;
                                SetupReader();
                            }
                            rfidReader.OnReadErr += RfidReader_OnReadErr;
                            rfidReader.OnConnectionLost += RfidReader_OnConnectionLost;

                            rfidReader.OnTagRead += RfidReader_OnTagRead;
                            Thread.Sleep(100);
                            try { rfidReader.StartInventory(); }
                            catch (Exception ex) { OnLog("Fail to StartInventory for DoForcedReconnects! err:" + ex.Message); }
                        }
                        catch (Exception ex)
                        {
                            OnLog("Fail to reconnect for DoForcedReconnects! err:" + ex.Message);
                            // A failure outside the inner try blocks, such as SetupReader on an
                            // unconnected reader, stops the reader; the loop then idles until the
                            // state is Runned again.
                            StopReader();
                        }

                    }
                }
                Thread.Sleep(periodMax);
            }
        }

        /// <summary>
        /// Every readPeriod ms it forwards all queued tags under rootlock. AntennaPort is 1-based
        /// and outputs are 0-based, so antenna 3 goes to output 2, and tags from unmapped antennas
        /// are dropped. After an exception, the tags already popped are not retried, and the loop
        /// pauses 2 s.
        /// </summary>
        protected void DoReceiveGroupTags()
        {
            while (true)
            {
                try
                {
                    var blockTags = new List<TagReadInfo>(tags.TryPopAll());
                    if (blockTags.Count > 0)
                    {
                        lock (rootlock)
                        {
                            foreach (var tag in blockTags)
                                if (IsMappedOut(tag.AntennaPort - 1))
                                    SendToOut(tag.AntennaPort - 1, tag);
                            FlushSend();
                        }
                        OnLog("OnTags: " + blockTags.Count);
                    }
                    Thread.Sleep(readPeriod);
                }
                catch (Exception ex)
                {
                    OnLog("Fail to send tags! err:" + ex.Message);
                    Thread.Sleep(2000);
                }

            }
        }

        public override void StopReader()
        {
            Console.WriteLine(Environment.CurrentDirectory);
            try
            {
                // Disconnect errors are logged and do not stop the state from being reset below.
                Disconnect();
            }
            catch (Exception ex)
            {
                OnLog("Reader stop err" + ex.Message);
            }
            needAlive.Reset();
            RunState = RunStates.Error;
            OnLog("Reader stopped");
        }

        protected bool IsPast(DateTime Date)
        {
            return Date < DateTime.Now;
        }

        /// <summary>
        /// Example: with the last successful ping at 10:00:00, this returns true until 10:00:20. A
        /// false result also sets RunStates.Error.
        /// </summary>
        public override bool IsAlive()
        {
            lock (alivelock)
            {
                bool ret = !IsPast(LastAliveMessage.AddSeconds(20));
                if (!ret)
                    RunState = RunStates.Error;
                return ret;
            }
        }

        public override void PulseGpo(int GpoId)
        {
            // Only the upper bound is checked; with MaxGpo returning 1, any GpoId up to 1
            // proceeds.
            if (GpoId > MaxGpo())
            {
                OnLog("Unsupported Gpo index! GPO" + GpoId);
                return;
            }
            lock (rootlock)
            {
                if (rfidReader == null || RunState != RunStates.Runned)
                {
                    OnLog("PulseGpo fail - reader not runned! GPO" + GpoId);
                    return;
                }
                OnLog("PulseGpo " + GpoId);
                // Inventory must stop first, because SendCmd rejects SetRelay while inventory
                // runs. Passing false keeps OnStopInventory from firing. Each step's failure is
                // logged and the next step still runs, so inventory is restarted even if the relay
                // failed.
                try { rfidReader.StopInventory(false); }
                catch (Exception ex) { OnLog("Fail to StopInventory for pulse! GPO" + GpoId + " err:" + ex.Message); }

                try { rfidReader.SetRelay(true); }
                catch (Exception ex) { OnLog("Fail to SetRelay true for pulse! GPO" + GpoId + " err:" + ex.Message); }

                Thread.Sleep(100);

                try { rfidReader.SetRelay(false); }
                catch (Exception ex) { OnLog("Fail to SetRelay false for pulse! GPO" + GpoId + " err:" + ex.Message); }

                try { rfidReader.StartInventory(); }
                catch (Exception ex) { OnLog("Fail to StartInventory for pulse! GPO" + GpoId + " err:" + ex.Message); }

            }
        }

        public override string Caption()
        {
            // Returns "Unknown" before Init, or when the licence check left settings null.
            return settings?.Get("Name", "Unknown") ?? "Unknown";
        }

        public override int InCount()
        {
            return 0;
        }

        public override int OutCount()
        {
            // One output per antenna, matching the 8 antennas configured in Init.
            return 8;
        }

        public override int MaxGpo()
        {
            return 1;
        }

        public void Disconnect()
        {
            lock (rootlock)
            {
                // Every error is swallowed, including those thrown when rfidReader is already
                // null, so the method always ends with no reader and RunStates.Error.
                try { rfidReader.StopInventory(true); } catch { }
                try { rfidReader.Disconnect(); } catch { }
                rfidReader = null;
                RunState = RunStates.Error;
                needAlive.Reset();
            }
        }

    }

}
