/*
 * Connects a networked RFID reader to a flow-block host as a plugin. The factory unpacks embedded
 * resources and creates one reader per block id. Each reader's constructor starts two endless
 * background threads. One probes the reader's TCP port every five seconds while needAlive is set
 * and feeds IsAlive. The other drains the tag pipe every 100 ms and forwards tags to mapped
 * outputs. ReconnectReader connects in a fixed order: stop, probe, open the API connection,
 * license check on the MAC hash, then configure and start inventory. The reader API then calls
 * OutPutTags, which splits each tag per antenna into the pipe.
 */
namespace ReaderClouCL7206C2
{
    using ExportPluginsTypes;
    using RFIDReaderAPI;
    using RFIDReaderAPI.Interface;
    using RFIDReaderAPI.Models;
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using BRIVONEX;
    using BRIVONEX.AsyncData;
    using BRIVONEX.Settings;


    public class FClouCL7206C2 : ARfidPluginFabric
    {
        /// <summary>
        /// The constructor skips unpacking the resources when this is true.
        /// </summary>
        public static bool Inited = false;

        public FClouCL7206C2()
        {
            if (Inited) return;
            // The resource name must match the embedded zip's manifest name, or
            // GetManifestResourceStream returns null.
            base.UncompressResources(typeof(FClouCL7206C2).Assembly.GetManifestResourceStream("ReaderClouCL7206C2.Res.static.zip"));

        }


        public override IRfidPortalReader CreateReader(int BlockId)
        {
            return new ClouCL7206C2(BlockId);
        }


        public override string PluginName()
        {
            return "ClouCL7206C2";
        }
    }

    /// <summary>
    /// One reader instance bound to a block id. Init must run before ReconnectReader, because
    /// conID, the probe loop and Caption all read the stored settings holder.
    /// </summary>
    public class ClouCL7206C2 : ARfidPortalReader, IAsynchronousMessage, ITimedGpoReader
    {

        /// <summary>
        /// Choices for the "Target" setting, which Init stores in target.
        /// </summary>
        enum Target
        {
            A,
            B,
            AB
        }

        enum Session
        {
            Session0,
            Session1,
            Session2,
            Session3
        }


        enum ReadMode
        {
            FM0,
            Dense,
            Miller4,
            Fast,
            AUTO
        }

        /// <summary>
        /// Returned unchanged by BlockId.
        /// </summary>
        int BlockIndex;

        ISettingsHolder settings;

        /// <summary>
        /// License check given the hash prefix of the reader's MAC. A false result aborts
        /// ReconnectReader before inventory starts.
        /// </summary>
        Func<string, bool> lic;

        protected Thread aliveChecker;

        protected Thread tagAggregator;



        /// <summary>
        /// Guards LastAliveMessage, which the probe thread, ReconnectReader and IsAlive touch from
        /// different threads.
        /// </summary>
        private object alivelock = new object();

        /// <summary>
        /// Starts at construction time, so IsAlive reports true for the first 20 seconds even
        /// before any connect.
        /// </summary>
        protected DateTime LastAliveMessage = DateTime.Now;

        /// <summary>
        /// Manual-reset and initially unset, so the probe thread blocks until a connect succeeds.
        /// StopReader and the failure path reset it.
        /// </summary>
        protected System.Threading.ManualResetEvent needAlive = new System.Threading.ManualResetEvent(false);


        /// <summary>
        /// When true, PutTag attaches the tag's reserved-bank data under the "Reserved" key.
        /// </summary>
        bool ReadReserved;

        /// <summary>
        /// Producer is PutTag on the API callback thread. Consumer is DoReceiveGroupTags, which
        /// takes everything queued at once.
        /// </summary>
        protected AsyncPipe<TagReadInfo> tags = new AsyncPipe<TagReadInfo>();

        const int defaultQ = 8;

        ReadMode mode;
        Session session;

        Target target;

        /// <summary>
        /// Both threads run forever and are background threads, so they end only with the process.
        /// </summary>
        public ClouCL7206C2(int BlockId)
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

        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            this.lic = licCheck;
            int timeout = settings.Get<int>("PingTimeout", 200);
            int port = settings.Get<int>("TcpPort", 9090);
            int rd = settings.Get<int>("ReadPeriod", 50);

            // Setting suffixes 1..4 map to ant indices 0..3.
            for (int i = 1; i <= 4; i++)
            {
                ant[i - 1] = settings.Get<string>("AntennaName" + i, "Antenna " + i);
                var power = settings.Get<string>("AntennaPower" + i, "off");

            }

            mode = settings.Get<ReadMode>("ReadMode", ReadMode.AUTO);
            session = settings.Get<Session>("Session", Session.Session1);
            ReadReserved = settings.Get<bool>("ReadReserv", false);
            target = settings.Get<Target>("Target", Target.AB);
            settings.Update();

            this.settings = settings;
        }

        public override int BlockId()
        {
            return BlockIndex;
        }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            throw new NotSupportedException(cmdName);
        }


        /// <summary>
        /// Rebuilt from settings on every read, for example "CLOU:9090" with the defaults. It is
        /// the connection id passed to every reader API call.
        /// </summary>
        protected string conID
        {
            get
            {
                return settings.Get<string>("Address", "CLOU") + ":" + settings.Get<int>("TcpPort", 9090);
            }
        }

        public override void StopReader()
        {
            // Resetting first pauses the probe thread before the connection is torn down.
            needAlive.Reset();

   
            Disconnect(conID);
            RunState = RunStates.Disconnected;
            OnLog("Reader stopped");
        }

        /// <summary>
        /// Registers this object as the API's asynchronous message receiver. Through it, the API
        /// delivers tags to OutPutTags and status text to WriteLog. Any running inventory is
        /// stopped, then GPOs 1..MaxGpo are driven low. Throws if the TCP connection cannot be
        /// created.
        /// </summary>
        public void InitReader(string con, int MaxGpo)
        {

            bool ret = RFIDReader.CreateTcpConn(con, this);
            if (!ret) throw new Exception("CreateTcpConn fail");

            RFIDReader._Tag6C.Stop(con);
      
  
        
            for (int i = 1; i <= MaxGpo; i++)
                RFIDReader._ReaderConfig.SetReaderGPOState(conID, new Dictionary<eGPO, eGPOState>() { { (eGPO)i, eGPOState.Low } });

        }

        /// <summary>
        /// Sets the tag update period from ReadPeriod, programs antenna power and starts continuous
        /// inventory. Each enabled antenna adds its power and a bit to flags. For example, powers
        /// "30", "off", "25", "off" give {1:30, 3:25} and flags 0b0101 = 5. A non-numeric power
        /// makes int.Parse throw. ReadTid takes precedence over ReadReserv. Any non-success code
        /// throws, which ReconnectReader turns into a disconnect.
        /// </summary>
        public void InitReader2(string con, ISettingsHolder settings)
        {

            int ret = RFIDReader._RFIDConfig.SetTagUpdateParam(con, settings.Get<int>("ReadPeriod", 50), 0);
            if (ret != (int)eHandleResult.eSucceed) throw new Exception("SetTagUpdateParam fail");


            Dictionary<int, int> powerDics = new Dictionary<int, int>();
            int flags = 0;
            for (int i = 1; i <= 4; i++)
            {

                var power = settings.Get<string>("AntennaPower" + i, "off");
                if (power == "off") continue;
                powerDics[i] = int.Parse(power);
                flags = flags | (1 << (i - 1));

            }


            ret = RFIDReader._RFIDConfig.SetANTPowerParam(con, powerDics);
            if (ret != (int)eHandleResult.eSucceed) throw new Exception("SetANTPowerParam fail " + ret);


            if (settings.Get<bool>("ReadTid", false))
            {
                OnLog("ReadTid = true");
                var inventoryRet = RFIDReader._Tag6C.GetEPC_TID(con, (eAntennaNo)flags, eReadType.Inventory,-1, eMatchCode.None, "", -1, "");
                if (inventoryRet != (int)eHandleResult.eSucceed) throw new Exception("GetEPC_TID fail flafs=" + flags + " res=" + inventoryRet);
            }
            else
            {
                if (settings.Get<bool>("ReadReserv", false))
                {
                    OnLog("ReadReserv = true");
                    var inventoryRet = GetEPC_Reserv(con, (eAntennaNo)flags, eReadType.Inventory);
                    if (inventoryRet != (int)eHandleResult.eSucceed) throw new Exception("GetEPC_Reserv fail flags=" + flags + " res=" + inventoryRet);
                }
                else
                {
                    var inventoryRet = RFIDReader._Tag6C.GetEPC(con, (eAntennaNo)flags, eReadType.Inventory, eMatchCode.None, "", -1, "");
                    if (inventoryRet != (int)eHandleResult.eSucceed) throw new Exception("GetEPC fail flags=" + flags + " res=" + inventoryRet);
                }

            }



        }

        /// <summary>
        /// Starts inventory that also reads reserved-bank data, start 0 and length 4, with no match
        /// filter. Exceptions are swallowed and yield -1, which InitReader2 treats as failure.
        /// </summary>
        public int GetEPC_Reserv(string ConnID, eAntennaNo antNum, eReadType readType)
        {

            int nReturn = -1;
            try
            {
              OnLog("start GetEPC_Reserv");
                nReturn = RFIDReader._Tag6C.GetEPC_ReservedData(ConnID, antNum, eReadType.Inventory ,0,4, 
                    eMatchCode.None, "", -1, "");



                OnLog(ConnID + " GetEPC_Reserv: " + nReturn);
            }
            catch
            {
            }
            return nReturn;
        }

        /// <summary>
        /// Parses a "code|text" reply. "0|ok" gives 0. A null or empty message gives -1. A message
        /// without exactly two parts gives -2. A non-numeric first part gives 0, because TryParse
        /// writes 0 on failure.
        /// </summary>
        private int GetReturn(string sMsg)
        {
            int nReturn = -1;
            if (!string.IsNullOrEmpty(sMsg))
            {
                string[] tempMsg = sMsg.Split(new char[1] { '|' });
                if (tempMsg.Length == 2)
                {
                    int.TryParse(tempMsg[0], out nReturn);
                }
                else
                {
                    nReturn = -2;
                }
            }
            return nReturn;
        }


        /// <summary>
        /// Plain TCP reachability check with a 5-second connect timeout. Any exception, such as an
        /// unresolvable host, yields false.
        /// </summary>
        protected bool CanConnect(string ReaderName, int port)
        {
            try { 

                using (var client = new TcpClient())
            {
                var result = client.BeginConnect(ReaderName, port, null, null);
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                try
                {

                    if (!success)
                    {
                        client.Close();
                        return false;
                    }

                    // we have connected
                    client.EndConnect(result);

                    return true;
                }
                finally
                {
                    // Runs on both the timeout and success paths, so the wait handle is released
                    // either way.
                    result.AsyncWaitHandle.Close();
                }
            }
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes of the text.
        /// </summary>
        private static byte[] GetHash(string TextData)
        {
            byte[] ret;
            using (SHA256CryptoServiceProvider objEncoder = new SHA256CryptoServiceProvider())
            {
                ret= objEncoder.ComputeHash(Encoding.UTF8.GetBytes(TextData));

            }
            return ret;
        }

        /// <summary>
        /// Always tears down first, so a repeated call restarts from a clean state. The probe must
        /// pass before the API connection, and the license check must pass before inventory is
        /// configured.
        /// </summary>
        public override void ReconnectReader()
        {
            
            StopReader();
            OnLog("CurrentAddress: "+settings.Get<string>("Address", "NoAddress"));
            RunState = RunStates.Connecting;
            try
            {
                if (!CanConnect(settings.Get<string>("Address", "CLOU"), settings.Get<int>("TcpPort", 9090)))
                    throw new Exception("Ping fail");
                InitReader(conID, MaxGpo());

                var mac = GetMac(conID);
                // Takes the first 8 hash bytes as uppercase hex pairs joined by dashes, for
                // example "1A-2B-3C-4D-5E-6F-70-81".
                var keysign = BitConverter.ToString(GetHash(mac), 0, 8);

                if (!lic(keysign))
                    throw new Exception("not licensed reader "+keysign);

                InitReader2(conID, settings);
                // needAlive is set only after full success. Only after that does DoCheckAlive
                // start probing and refresh LastAliveMessage; the good connect refreshes it first.
                lock (alivelock) LastAliveMessage = DateTime.Now;
                needAlive.Set();
                RunState = RunStates.Connected;

            }
            catch (Exception e)
            {
                // Any failure, including a license refusal, stops probing and closes the
                // connection, leaving the reader Disconnected.
                needAlive.Reset();
                Disconnect(conID);
                OnLog("Error: " + e.Message);
                RunState = RunStates.Disconnected;
            }
        }

        /// <summary>
        /// The probe uses a separate TCP connect, not the API connection. One round takes the
        /// 5-second sleep plus up to 5 seconds of connect timeout.
        /// </summary>
        protected void DoCheckAlive()
        {
            while (true)
            {
                needAlive.WaitOne();
                if (CanConnect(settings.Get<string>("Address", "CLOU"), settings.Get<int>("TcpPort", 9090)))
                {
                    lock (alivelock)
                    {
                        LastAliveMessage = DateTime.Now;
                    }
                }
                Thread.Sleep(5 * 1000);

            }
        }



        /// <summary>
        /// Antenna ports 1..4 map to outputs 0..3, and tags on unmapped outputs are dropped. The
        /// whole batch is sent and flushed under rootlock. Errors are logged and retried after a
        /// 2-second pause.
        /// </summary>
        protected void DoReceiveGroupTags()
        {
            while (true)
            {
                try
                {
                    // TryPopAll empties the pipe in one step, so each batch holds everything
                    // queued since the last pass.
                    var tagbuf = new List<TagReadInfo>(tags.TryPopAll());

                    if (tagbuf.Count > 0)
                    {
                        lock (rootlock)
                        {
                            foreach (var t in tagbuf)
                            {
                                if (IsMappedOut(t.AntennaPort - 1))
                                    SendToOut(t.AntennaPort - 1, t);
                            }
                            FlushSend();
                        }

                        OnLog("OnTags: " + tagbuf.Count);
                    }
                    Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    OnLog("DoReceiveGroupTags: " + e.Message);
                    Thread.Sleep(2 * 1000);
                }
            }
        }


        public string GetMac(string con)
        {
            return RFIDReader._ReaderConfig.GetReaderMacParam(con);
        }


        protected bool IsPast(DateTime Date)
        {
            return Date < DateTime.Now;
        }

        /// <summary>
        /// Alive means a successful probe within the last 20 seconds, which tolerates a few failed
        /// 5-second probes. A failed check also sets RunState to Disconnected.
        /// </summary>
        public override bool IsAlive()
        {
            lock (alivelock)
            {
                bool alive = !IsPast(LastAliveMessage.AddSeconds(20));
                if (!alive)
                {
                    RunState = RunStates.Disconnected;
                    OnLog("Alive Fail");
                }
                else
                    OnLog("Alive OK");
                return alive;

            }

        }


        /// <summary>
        /// Uses a fixed 100 ms pulse. Indices above MaxGpo are logged and ignored.
        /// </summary>
        public override void PulseGpo(int GpoId)
        {


            if (GpoId > MaxGpo())
            {
                OnLog("Unsupported Gpo index! GPO" + GpoId);
                return;
            }

            PulseGpo(conID, GpoId, TimeSpan.FromMilliseconds(100));

        }




        public void PulseGpo(int GpoId, TimeSpan pulsetime)
        {

            if (GpoId > MaxGpo())
            {
                OnLog("Unsupported Gpo index! GPO" + GpoId);
                return;
            }
            PulseGpo(conID, GpoId, pulsetime);

        }




        /// <summary>
        /// Each step has its own catch, so CloseConn still runs when Stop throws, for example on a
        /// connection that was never opened.
        /// </summary>
        public void Disconnect(string con)
        {

            try
            {
                RFIDReader._Tag6C.Stop(con);



            }
            catch (Exception)
            {

            }
            try
            {
                RFIDReader.CloseConn(con);


            }
            catch (Exception)
            {

            }

        }



        #region Implementation of IRfidPortalReader

        public override string Caption()
        {
            return settings.Get<string>("Name", "Unknown");
        }

        public override int InCount()
        {
            return 0;
        }

        public override int OutCount()
        {
            return 4;
        }

        /// <summary>
        /// Bounds the GPO reset loop in InitReader and the index checks in both PulseGpo overloads.
        /// </summary>
        public override int MaxGpo()
        {
            return 4;
        }


        protected string GetHexStringByByte(byte iParam)
        {
            return RFIDReaderAPI.MyHelper.MyString.ByteToString(iParam);
        }

        /// <summary>
        /// Reversing BitConverter's bytes gives big-endian order on a little-endian machine, so
        /// 0x1234 becomes bytes 12 34.
        /// </summary>
        protected string GetHexStringByUInt16(ushort iParam)
        {
            return RFIDReaderAPI.MyHelper.MyString.ByteToString(GetReverseU16(iParam));
        }

        protected string GetHexStringByUInt32(UInt32 iParam)
        {
            return RFIDReaderAPI.MyHelper.MyString.ByteToString(GetReverseU32(iParam));
        }


        /// <summary>
        /// 获取u16反序数组
        /// </summary>
        protected byte[] GetReverseU16(ushort data)
        {
            byte[] ret = BitConverter.GetBytes(data);
            Array.Reverse(ret);
            return ret;
        }

        /// <summary>
        /// 获取u32反序数组
        /// </summary>
        protected byte[] GetReverseU32(uint data)
        {
            byte[] ret = BitConverter.GetBytes(data);
            Array.Reverse(ret);
            return ret;
        }

        public void OutPutTags(Tag_Model tag)
        {
          // A tag seen on several antennas becomes one TagReadInfo per antenna. ANT1 goes to
          // output 0, and its AntennaPort is 1.
          if (tag.ANT1_COUNT > 0)
              PutTag(tag,0);
          if (tag.ANT2_COUNT> 0)
              PutTag(tag, 1);
          if (tag.ANT3_COUNT > 0)
              PutTag(tag, 2);
          if (tag.ANT4_COUNT > 0)
              PutTag(tag, 3);
        }

        /// <summary>
        /// Each per-antenna copy carries the tag's TotalCount, not a per-antenna count. DateRead is
        /// the local time of the callback, not of the read on the reader.
        /// </summary>
        void PutTag(Tag_Model tag,int antno)
        {
            
            var t = new TagReadInfo
            {
                AntennaPort = antno + 1,
                Epc = tag.EPC,
                Tid = tag.TID,
                Rssi = tag.RSSI,
                ReadCount = (int)tag.TotalCount,
                DateRead = DateTime.Now,
                reader = this
            };


            if (ReadReserved)
            {
                // A null reserved value is stored as an empty string, so the "Reserved" key is
                // present whenever ReadReserved is set.
                if (tag.TagetData == null) tag.TagetData = "";
                if (t.stringSource == null)
                    t.stringSource = new Dictionary<string, string>();
                t.stringSource["Reserved"] = tag.TagetData;
            }

            tags.Push(t);
        }

        public void GPIControlMsg(int gpiIndex, int gpiState, int startOrStop)
        {
        }

        #endregion Implementation of IRfidPortalReader


        #region Implementation of IAsynchronousMessage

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
        /// Runs on a pool task, so the caller returns at once. TryEnter does not wait, so a pulse
        /// requested while another is in progress is dropped with a log entry. Pulses up to 500 ms
        /// are single. Longer ones become 250 ms pulses, each followed by a 250 ms pause. For
        /// example, 1200 ms gives 1200/500+1 = 3 pulses, about 1500 ms in total.
        /// </summary>
        public void PulseGpo(string conID, int GpoId, TimeSpan pulsetime)
        {
            Task.Factory.StartNew(() =>
            {
                if (!Monitor.TryEnter(gpoLock))
                {
                    OnLog(String.Format("Pilse GPO {0} Already pulsed", GpoId));
                    return;
                }
                try
                {
                    OnLog(String.Format("Pilse GPO {0} For Time {1}", GpoId, pulsetime));
                    var ms = pulsetime.TotalMilliseconds;
                    if (ms <= 500)
                    {
                        singlePulse(conID, GpoId, pulsetime);
                        return;
                    }

                    int cnt = ((int)ms / 500) + 1;

                    TimeSpan singleWait = TimeSpan.FromMilliseconds(250);
                    for (int i = 0; i < cnt; i++)
                    {
                        singlePulse(conID, GpoId, singleWait);
                        Thread.Sleep(singleWait);
                    }


                }
                catch (Exception ex)
                {
                    OnLog(String.Format("Pilse GPO {0} fail: {1}", GpoId, ex.Message));
                }
                finally
                {
                    Monitor.Exit(gpoLock);
                }


            });


        }

        /// <summary>
        /// Drives the GPO high, blocks the calling thread for the pulse time, then drives it low.
        /// If the first call throws, the second is skipped.
        /// </summary>
        private void singlePulse(string conID, int GpoId, TimeSpan pulsetime)
        {
            RFIDReader._ReaderConfig.SetReaderGPOState(conID,
                    new Dictionary<eGPO, eGPOState>() { { (eGPO)GpoId, eGPOState.High } });

        

            Thread.Sleep(pulsetime);


            RFIDReader._ReaderConfig.SetReaderGPOState(conID,
                    new Dictionary<eGPO, eGPOState>() { { (eGPO)GpoId, eGPOState.Low } });
        
        }

        object gpoLock = new object();



        /// <summary>
        /// Maps the API's log text to RunState. Testing "disconnect" first keeps a disconnect
        /// message from being taken as a connect.
        /// </summary>
        public void WriteLog(string msg)
        {
            if (msg.Contains("disconnect"))
                RunState = RunStates.Disconnected;
            else
                if (msg.Contains("connect success"))
                    RunState = RunStates.Connected;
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

        #endregion Implementation of IAsynchronousMessage
    }
}
