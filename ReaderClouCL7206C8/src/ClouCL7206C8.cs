/*
 * Drives a network RFID reader as a portal reader plugin. Init reads settings; ReconnectReader
 * opens the connection, checks a license against a hash of the reader MAC, configures baseband,
 * antenna power and inventory kind, then starts inventory. Tag reports arriving through OutPutTags
 * are split into one read per antenna and pushed into the tags pipe, which a background thread
 * drains every 100 ms toward mapped outputs. A second thread probes the TCP port every few seconds
 * once needAlive is set, and IsAlive judges health from the last good probe. GPO pulses run on
 * pool tasks serialised by gpoLock.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ExportPluginsTypes;
using BRIVONEX.Settings;
using RFIDReaderAPI;
using RFIDReaderAPI.Interface;
using RFIDReaderAPI.Models;
using RFIDReaderAPI.MyHelper;
using System.Threading;
using BRIVONEX.AsyncData;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace ReaderClouCL7206C8
{
    public class ClouCL7206C8 : ARfidPortalReader, IAsynchronousMessage, ITimedGpoReader
    {
        /// <summary>
        /// Block ID given to the constructor and returned unchanged by BlockId.
        /// </summary>
        int BlockIndex;
        ISettingsHolder settings;
        /// <summary>
        /// License predicate from Init; ReconnectReader passes it the hashed MAC and aborts the
        /// connection when it returns false.
        /// </summary>
        Func<string, bool> lic;
        protected Thread aliveChecker;
        protected Thread tagAggregator;
        /// <summary>
        /// Copied from the ReadReserv setting in Init; when true, PutTag drops reads that carry no
        /// reserved data.
        /// </summary>
        private bool ReadReserved;
        /// <summary>
        /// Q value sent to SetEPCBaseBandParam on every connect; no setting changes it.
        /// </summary>
        private const int defaultQ = 8;

        /// <summary>
        /// Cast to int for SetEPCBaseBandParam, so declaration order is the value sent: FM0 is 0
        /// and AUTO is 4. Reordering members changes what the reader receives.
        /// </summary>
        private enum ReadMode
        {
            FM0,
            Dense,
            Miller4,
            Fast,
            AUTO
        }

        /// <summary>
        /// Also sent as its integer position, Session0 = 0 to Session3 = 3.
        /// </summary>
        private enum Session
        {
            Session0,
            Session1,
            Session2,
            Session3
        }

        /// <summary>
        /// Sent as its integer position: A = 0, B = 1, AB = 2.
        /// </summary>
        private enum Target
        {
            A,
            B,
            AB
        }

        /// <summary>
        /// Both worker threads start here, before Init. Field initializers have already created
        /// tags and needAlive, and DoCheckAlive blocks on needAlive until a connect sets it, so it
        /// does not touch settings before then. Background threads do not keep the process alive.
        /// </summary>
        public ClouCL7206C8(int BlockId)
        {
            BlockIndex = BlockId;
            aliveChecker = new Thread(DoCheckAlive);
            aliveChecker.IsBackground = true;
            aliveChecker.Name = "Clou Alive Check";
            aliveChecker.Start();

            tagAggregator = new Thread(DoReceiveGroupTags);
            tagAggregator.IsBackground = true;
            tagAggregator.Name = "Clou tagAggregator";
            tagAggregator.Start();
        }

        /// <summary>
        /// Guards LastAliveMessage, which DoCheckAlive and ReconnectReader write and IsAlive reads
        /// from other threads.
        /// </summary>
        private object alivelock = new object();
        protected DateTime LastAliveMessage = DateTime.Now;
        /// <summary>
        /// Gate for DoCheckAlive: set after a successful connect and reset on failure or stop, so
        /// probing happens only while connected.
        /// </summary>
        protected ManualResetEvent needAlive = new ManualResetEvent(false);
        /// <summary>
        /// Hand-off between the reader callback thread, where PutTag pushes, and
        /// DoReceiveGroupTags, which pops in batches.
        /// </summary>
        protected AsyncPipe<TagReadInfo> tags = new AsyncPipe<TagReadInfo>();


        private ReadMode mode;
        private Session session;
        private Target target;

        /// <summary>
        /// Stores configuration only; the connection opens in ReconnectReader. Mode, session and
        /// target are fixed here and reused on every later connect, while antenna power and read
        /// options are re-read from settings at each connect.
        /// </summary>
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            this.lic = licCheck;
            int PingTimeout = settings.Get("PingTimeout", 200);
            int TcpPort = settings.Get("TcpPort", 9090);
            int period = settings.Get("ReadPeriod", 500);
            // Fills the base class ant array, indexes 0 to 7, with display names that default to
            // "Antenna 1" to "Antenna 8".
            for (int i = 1; i <= 8; ++i)
            {
                ant[i - 1] = settings.Get("AntennaName" + i, "Antenna " + i);
                string antPower = settings.Get("AntennaPower" + i, "off");
            }
            mode = settings.Get("ReadMode", ReadMode.AUTO);
            session = settings.Get("Session", Session.Session1);
            target = settings.Get("Target", Target.AB);

            ReadReserved = settings.Get("ReadReserv", false);
            settings.Update();
            this.settings = settings;
        }

        public override int BlockId()
        {
            return this.BlockIndex;
        }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            throw new NotSupportedException(cmdName);
        }

        /// <summary>
        /// Liveness probe by a plain TCP connect to the reader port with a 5 s limit. A timeout,
        /// refused connection or any exception gives false; on success the using block closes the
        /// socket at once.
        /// </summary>
        protected bool CanConnect(string ReaderName, int port)
        {
            try
            {
                using (TcpClient con = new TcpClient())
                {
                    var result = con.BeginConnect(ReaderName, port, null, null);
                    var waiter = result.AsyncWaitHandle;
                    try
                    {
                        if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5), false))
                        {
                            con.Close();
                            return false;
                        }
                        con.EndConnect(result);
                        return true;
                    }
                    finally
                    {
                        waiter.Close();
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text; ReconnectReader formats its first 8 bytes as eight
        /// hyphen-separated hex pairs to form the license key.
        /// </summary>
        private static byte[] GetHash(string TextData)
        {
            using (SHA256CryptoServiceProvider Sha256 = new SHA256CryptoServiceProvider())
            {
                byte[] data = Sha256.ComputeHash(Encoding.UTF8.GetBytes(TextData));
                return data;
            }
        }

        /// <summary>
        /// Each step throws on failure, so the catch leaves the reader disconnected, alive probing
        /// stopped and RunState HardwareError. StopReader first drops any earlier connection under
        /// the current conID.
        /// </summary>
        public override void ReconnectReader()
        {
            StopReader();
            OnLog("CurrentAddress: " + settings.Get("Address", "NoAddress"));

            RunState = RunStates.RebootDevice;
            try
            {
                if (!CanConnect(settings.Get("Address", "CLOU"), settings.Get("TcpPort", 9090)))
                    throw new Exception("Ping fail");

                // Opens the library connection, stops any running inventory and drives GPO 1 to
                // MaxGpo low; the MAC query below needs this connection.
                InitReader(conID, MaxGpo());

                string mac = BitConverter.ToString(GetHash(GetMac(conID)), 0, 8);
                if (!lic(mac))
                    throw new Exception("not licensed reader " + mac);

                // Settings are applied and inventory started only after the license check passes.
                InitReader2(conID, settings);
                // Alive probing starts only once setup has fully succeeded, from a fresh
                // LastAliveMessage. Any failure resets it, which blocks DoCheckAlive again.
                lock (alivelock) LastAliveMessage = DateTime.Now;
                needAlive.Set();

                RunState = RunStates.Connected;

            }
            catch (Exception e)
            {
                needAlive.Reset();
                Disconnect(conID);
                OnLog("Error: " + e.Message);
                RunState = RunStates.HardwareError;
            }
        }

        protected void DoCheckAlive()
        {
            while (true)
            {
                // Blocks while needAlive is reset, so no probes run between StopReader and the
                // next successful connect.
                needAlive.WaitOne();
                if (CanConnect(settings.Get("Address", "CLOU"), settings.Get("TcpPort", 9090)))
                {
                    lock (alivelock)
                    {
                        LastAliveMessage = DateTime.Now;
                    }
                }
                // Probes are 5 s to 10 s apart, since CanConnect may itself wait 5 s, so two to
                // four missed probes use up the 20 s window in IsAlive.
                Thread.Sleep(5000);
            }
        }


        /// <summary>
        /// Every 100 ms takes all queued reads; under rootlock each goes to output AntennaPort - 1
        /// if that output is mapped, and FlushSend runs once per batch. Any exception backs off 2 s
        /// and the loop continues.
        /// </summary>
        protected void DoReceiveGroupTags()
        {
            while (true)
            {
                try
                {
                    var Items = new List<TagReadInfo>(tags.TryPopAll());
                    if (Items.Count > 0)
                    {
                        lock (rootlock)
                        {
                            foreach (TagReadInfo info in Items)
                            {
                                if (IsMappedOut(info.AntennaPort - 1))
                                    SendToOut(info.AntennaPort - 1, info);
                            }
                            FlushSend();
                        }
                        OnLog("OnTags: " + Items.Count);
                    }
                    Thread.Sleep(100);
                }
                catch
                {
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Connection key for every library call, rebuilt from settings on each access; with the
        /// defaults it is "CLOU:9090".
        /// </summary>
        protected string conID
        {
            get { return settings.Get("Address", "CLOU") + ":" + settings.Get("TcpPort", 9090).ToString(); }
        }

        /// <summary>
        /// Clears the alive gate before disconnecting so DoCheckAlive stops probing; RunState
        /// becomes HardwareError even on a deliberate stop.
        /// </summary>
        public override void StopReader()
        {
            needAlive.Reset();

            Disconnect(conID);
            RunState = RunStates.HardwareError;
            OnLog("Reader stopped");
        }

        protected bool IsPast(DateTime Date)
        {
            return Date < DateTime.Now;
        }

        /// <summary>
        /// Healthy while the last good probe or connect is under 20 s old: a mark 15 s ago gives
        /// true, 21 s ago gives false. A failure also sets RunState to HardwareError.
        /// </summary>
        public override bool IsAlive()
        {
            lock (alivelock)
            {
                var result = !IsPast(LastAliveMessage.AddSeconds(20));
                if (!result)
                {
                    RunState = RunStates.HardwareError;
                    OnLog("Alive Fail");
                }
                else
                {
                    OnLog("Alive OK");
                }
                return result;
            }
        }

        /// <summary>
        /// Fixed 100 ms pulse; indexes above MaxGpo (4) are logged and ignored.
        /// </summary>
        public override void PulseGpo(int GpoId)
        {
            {
                if (GpoId > MaxGpo())
                {
                    OnLog("Unsupported Gpo index! GPO" + GpoId);
                    return;
                }
                PulseGpo(conID, GpoId, TimeSpan.FromMilliseconds(100));
            }
        }


        /// <summary>
        /// Same bound check as the override, with a caller-chosen pulse length.
        /// </summary>
        public void PulseGpo(int GpoId, TimeSpan pulsetime)
        {
            {
                if (GpoId > MaxGpo())
                {
                    OnLog("Unsupported Gpo index! GPO" + GpoId);
                    return;
                }
                PulseGpo(conID, GpoId, pulsetime);
            }
        }


        public override string Caption()
        {
            return settings.Get("Name", "Unknown");
        }

        public override int InCount()
        {
            return 0;
        }

        /// <summary>
        /// Eight outputs, one per antenna; PutTag and DoReceiveGroupTags use output index antenna
        /// number minus one.
        /// </summary>
        public override int OutCount()
        {
            return 8;
        }

        /// <summary>
        /// Used by InitReader to set GPO 1 to 4 low and by the PulseGpo bound checks.
        /// </summary>
        public override int MaxGpo()
        {
            return 4;
        }

        public void GPIControlMsg(int gpiIndex, int gpiState, int startOrStop)
        {
        }

        /// <summary>
        /// One tag report can become several reads, one per antenna with a non-zero count. ANTn
        /// goes to 0-based output n-1 with AntennaPort n, and every copy carries the same TotalCount.
        /// </summary>
        public void OutPutTags(Tag_Model tag)
        {
            if (tag.ANT1_COUNT > 0) PutTag(tag, 0);
            if (tag.ANT2_COUNT > 0) PutTag(tag, 1);
            if (tag.ANT3_COUNT > 0) PutTag(tag, 2);
            if (tag.ANT4_COUNT > 0) PutTag(tag, 3);
            if (tag.ANT5_COUNT > 0) PutTag(tag, 4);
            if (tag.ANT6_COUNT > 0) PutTag(tag, 5);
            if (tag.ANT7_COUNT > 0) PutTag(tag, 6);
            if (tag.ANT8_COUNT > 0) PutTag(tag, 7);
        }

        /// <summary>
        /// Builds one read for antenna index antno; AntennaPort is 1-based and DateRead is the
        /// local time when PutTag runs.
        /// </summary>
        private void PutTag(Tag_Model tag, int antno)
        {
            var ti = new TagReadInfo()
            {
                AntennaPort = antno + 1,
                Epc = tag.EPC,
                Tid = tag.TID,
                Rssi = tag.RSSI,
                ReadCount = (int)tag.TotalCount,
                DateRead = DateTime.Now,
                reader = this,
            };

            // With reserved reading on, a report whose TagetData is null or empty is discarded;
            // otherwise the data is stored in stringSource under "Reserved".
            if (ReadReserved)
            {
                if (string.IsNullOrEmpty(tag.TagetData)) return;
                if (ti.stringSource == null)
                    ti.stringSource = new Dictionary<string, string>();
                ti.stringSource["Reserved"] = tag.TagetData;
            }

            tags.Push(ti);
        }

        object gpoLock = new object();
        /// <summary>
        /// Returns at once while the pulse runs on a pool task. Only one pulse runs at a time: a
        /// request arriving while gpoLock is held is logged and dropped, not queued.
        /// </summary>
        public void PulseGpo(string conID, int GpoId, TimeSpan pulsetime)
        {
            Task.Factory.StartNew(() => 
            {
                if (!Monitor.TryEnter(gpoLock))
                {
                    OnLog(string.Format("Pilse GPO {0} Already pulsed", GpoId));
                    return;
                }
                try
                {
                    OnLog(string.Format("Pilse GPO {0} For Time {1}", GpoId, pulsetime));
                    double ms = pulsetime.TotalMilliseconds;
                    // Up to 500 ms is one high-low pulse of the exact length; longer times become
                    // a train of 250 ms pulses.
                    if (ms <= 500)
                    {
                        singlePulse(conID, GpoId, pulsetime);
                        return;
                    }
                    else 
                    {
                        // Rounds up to a multiple of 500 ms. Each loop step is 250 ms high then
                        // 250 ms low, so 600 ms becomes 1000 ms, which gives two cycles.
                        int wait = ((int)ms + 499) / 500 * 500; //600 -> 1000, 1000 -> 1000, 2000->2000,  5346->5500 in MS
                        TimeSpan singleWait = TimeSpan.FromMilliseconds(250);
                        // Each pass takes 500 ms, 250 high and 250 low, so the train lasts wait
                        // ms.
                        for (int i = 0; i < wait; i += 500)
                        {
                            singlePulse(conID, GpoId, singleWait);
                            Thread.Sleep(singleWait);
                        }
                    }
                }
                catch (Exception ex) { OnLog(string.Format("Pilse GPO {0} fail: {1}", GpoId, ex.Message)); }
                finally { Monitor.Exit(gpoLock); }
            });
        }

        /// <summary>
        /// Sets the GPO high, sleeps on the calling thread for pulsetime, then sets it low.
        /// </summary>
        private void singlePulse(string conID, int GpoId, TimeSpan pulsetime)
        {
            RFIDReader._ReaderConfig.SetReaderGPOState(conID, new Dictionary<eGPO, eGPOState> { { (eGPO)GpoId, eGPOState.High } });
            Thread.Sleep(pulsetime);
            RFIDReader._ReaderConfig.SetReaderGPOState(conID, new Dictionary<eGPO, eGPOState> { { (eGPO)GpoId, eGPOState.Low } });
        }

        /// <summary>
        /// Throws if the TCP connection cannot be made; stopping inventory and lowering every GPO
        /// give a known state before configuration.
        /// </summary>
        public void InitReader(string con, int MaxGpo)
        {
            RFIDReader.CheckConnect(con);
            if (!RFIDReader.CreateTcpConn(con, this, null))
                throw new Exception("CreateTcpConn fail");
            RFIDReader._Tag6C.Stop(con);
            for (int i = 1; i <= MaxGpo; ++i)
            {
                RFIDReader._ReaderConfig.SetReaderGPOState(con, new Dictionary<eGPO, eGPOState> { { (eGPO)i, eGPOState.Low } });
            }
        }
        /// <summary>
        /// Applies report period, baseband and antenna power, then starts a continuous inventory on
        /// the powered antennas. Each library call must return eSucceed, otherwise an exception
        /// names the failing step.
        /// </summary>
        public void InitReader2(string con, ISettingsHolder settings)
        {
            int sender_period = settings.Get("ReadPeriod", 500);
            if (RFIDReader._RFIDConfig.SetTagUpdateParam(con, sender_period, 0) != (int)eHandleResult.eSucceed)
                throw new Exception("SetTagUpdateParam fail");
            if (RFIDReader._RFIDConfig.SetEPCBaseBandParam(con, (int)mode, defaultQ, (int)session, (int)target) != (int)eHandleResult.eSucceed)
                throw new Exception("SetEPCBaseBandParam fail");

            var ant_power = new Dictionary<int, int>();
            // Bit mask of powered antennas, bit i-1 for antenna i; antennas 1 and 3 on gives 0b101
            // = 5, cast to eAntennaNo.
            int flags = 0;
            for (int i = 1; i <= 8; ++i)
            {
                string antPower = settings.Get("AntennaPower" + i, "off");
                if (antPower == "off")
                    continue;
                // Power values other than "off" must be integers; anything else throws
                // FormatException, which ReconnectReader turns into HardwareError.
                ant_power[i] = int.Parse(antPower);
                flags = flags | (1 << (i - 1));
            }
            int ret = RFIDReader._RFIDConfig.SetANTPowerParam(con, ant_power);
            if (ret != (int)eHandleResult.eSucceed)
                throw new Exception("SetANTPowerParam fail " + ret);

            bool ReadTid = settings.Get("ReadTid", false);
            bool ReadReserv = settings.Get("ReadReserv", false);

            // Inventory kinds are exclusive: TID reading wins over reserved reading, and plain EPC
            // is used when neither is set.
            if (ReadTid)
            {
                int inventoryRet = RFIDReader._Tag6C.GetEPC_TID(con, (eAntennaNo)flags, eReadType.Inventory, -1,
                            eMatchCode.None, "", -1, "");
                if (inventoryRet != (int)eHandleResult.eSucceed)
                    throw new Exception("GetEPC_TID fail flafs=" + flags + " res=" + inventoryRet);
            }
            else if (ReadReserv)
            {
                int inventoryRet = GetEPC_Reserv(con, (eAntennaNo)flags, eReadType.Inventory);
                if (inventoryRet != (int)eHandleResult.eSucceed)
                    throw new Exception("GetEPC_Reserv fail flafs=" + flags + " res=" + inventoryRet);
            }
            else
            {
                int inventoryRet = RFIDReader._Tag6C.GetEPC(con, (eAntennaNo)flags, eReadType.Inventory,
                            eMatchCode.None, "", -1, "");
                if (inventoryRet != (int)eHandleResult.eSucceed)
                    throw new Exception("GetEPC fail flafs=" + flags + " res=" + inventoryRet);
            }
        }

        /// <summary>
        /// An exception from the reserved-data inventory call becomes -1, which InitReader2 reports
        /// as a failure.
        /// </summary>
        public int GetEPC_Reserv(string ConnID, eAntennaNo antNum, eReadType readType)
        {
            int result = -1;
            try
            {
                result = RFIDReader._Tag6C.GetEPC_ReservedData(ConnID, antNum, eReadType.Inventory, 0, 4, eMatchCode.None, "", -1, "");
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Parses a "status|text" reply: exactly two parts gives the parsed first part, or 0 if it
        /// is not a number; other split counts give -2; null or empty gives -1. "0|OK" gives 0,
        /// "a|b|c" gives -2.
        /// </summary>
        private int GetReturn(string sMsg)
        {
            int iStatus = -1;
            if (!string.IsNullOrEmpty(sMsg))
            {
                string[] s = sMsg.Split('|');
                if (s.Length == 2)
                {
                    int.TryParse(s[0], out iStatus);
                }
                else
                {
                    iStatus = -2;
                }
            }
            return iStatus;
        }

        protected string GetHexStringByByte(byte iParam)
        {
            return MyString.ByteToString(iParam);
        }

        /// <summary>
        /// Byte order is reversed from BitConverter's, so on a little-endian machine 0x1234 is
        /// rendered from bytes 12 34.
        /// </summary>
        protected string GetHexStringByUInt16(UInt16 iParam)
        {
            return MyString.ByteToString(GetReverseU16(iParam));
        }

        protected string GetHexStringByUInt32(UInt32 iParam)
        {
            return MyString.ByteToString(GetReverseU32(iParam));
        }

        protected byte[] GetReverseU16(UInt16 data)
        {
            byte[] array_data = BitConverter.GetBytes(data);
            Array.Reverse(array_data);
            return array_data;
        }

        /// <summary>
        /// Four-byte form of GetReverseU16: 0x01020304 becomes bytes 01 02 03 04 on a little-endian
        /// machine.
        /// </summary>
        protected byte[] GetReverseU32(UInt32 data)
        {
            byte[] array_data = BitConverter.GetBytes(data);
            Array.Reverse(array_data);
            return array_data;
        }

        public string GetMac(string con)
        {
            return RFIDReader._ReaderConfig.GetReaderMacParam(con);
        }

        /// <summary>
        /// Each step swallows its own exception, so the connection is still closed if Stop fails,
        /// and the method never throws.
        /// </summary>
        public void Disconnect(string con)
        {
            try
            {
                RFIDReader._Tag6C.Stop(con);
            }
            catch
            {
            }
            try
            {
                RFIDReader.CloseConn(con);
            }
            catch
            {
            }
        }

        public void OutPutTagsOver()
        {
        }

        public void PortClosing(string connID)
        {
        }

        public void WriteDebugMsg(string msg)
        {
        }

        /// <summary>
        /// Connection state comes from library log text: a message containing "disconnect" marks
        /// HardwareError, one containing "connect success" marks Connected, and the first match
        /// wins.
        /// </summary>
        public void WriteLog(string msg)
        {
            if (msg.Contains("disconnect"))
            {
                RunState = RunStates.HardwareError;
                return;
            }
            if (msg.Contains("connect success"))
            {
                RunState = RunStates.Connected;
                return;
            }
        }

        public void PortConnecting(string connID)
        {
        }

        public void PortConneting(string connID)
        {
        }

        public void GPIControlMsg(GPI_Model gpi_model)
        {
        }
    }
}
