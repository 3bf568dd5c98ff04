/*
 * Drives one RFID reader module over one TCP socket. Commands go out as frames, and a single
 * background receive thread reads every incoming frame and files it by command in a FrameStream,
 * where the command methods wait for their answer. Connect opens the socket and starts that
 * thread. Each get or set method then pairs SendCmd with ReadSingleResp for the same command, so
 * it works only while connected and, unless a send is flagged, not while inventory runs.
 * StartInventory starts a continuous search and a worker that turns search results into OnTagRead
 * events. When reserved reading is on, tags whose EPC has the configured prefix go instead to a
 * second worker, which pauses the search, sends a Reading_Data command per tag and resumes.
 * _rootLock is shared by callers, the receive thread and the inventory workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BRIVONEX.AsyncData;
using ObbeRen.api;

namespace ObbeRen.sdk
{
    public sealed class RfidReader
    {
        /// <summary>
        /// Raised on the inventory worker threads, not on the caller's thread.
        /// </summary>
        public event Action<TagInfo> OnTagRead;
        /// <summary>
        /// Raised on the receive thread when a read returns zero bytes; that thread then ends, and
        /// only a new Connect starts another.
        /// </summary>
        public event Action OnConnectionLost;
        /// <summary>
        /// Raised by StopInventory unless it is called with needFireStop set to false.
        /// </summary>
        public event Action OnStopInventory;
        /// <summary>
        /// Raised on the receive or inventory thread for any RfidException other than an empty
        /// read, and always followed by StopInventory.
        /// </summary>
        public event Action<RfidException> OnReadErr;

        /// <summary>
        /// Guards _sender, _isConnected and _isRunned. SendCmd and ReadFrame hold it for a whole
        /// send or a whole frame receive, so bytes from two frames never interleave on the socket.
        /// </summary>
        private readonly object _rootLock = new object();
        private readonly string _hostname;
        private readonly ushort _port;
        private readonly TimeSpan _timeout;
        /// <summary>
        /// Mailbox between the receive thread, which puts frames in, and ReadSingleResp and
        /// ReadNextResp, which take them out by command.
        /// </summary>
        private readonly FrameStream frames = new FrameStream();
        private Socket _sender;
        private bool _isRunned;
        private bool _isConnected;
        private bool _readReserv = true;
        private string _forcePrefix = "304DB75F196";
        /// <summary>
        /// Each start cancels the current source before making a new one, so loops holding the old
        /// token see cancellation and exit.
        /// </summary>
        private CancellationTokenSource _readCancelToken = new CancellationTokenSource();
        private CancellationTokenSource _cmdCancelToken = new CancellationTokenSource();
        /// <summary>
        /// Carries prefix-matching tags from DoBgTagsProcess to DoBgReadReserved.
        /// </summary>
        private AsyncPipe<SingleTag> _tagsToReadReserv = new AsyncPipe<SingleTag>();
        private readonly object lastreadlock = new object();
        /// <summary>
        /// Time of the last frame of any kind received. It starts at construction, so a reader that
        /// never receives anything ages from then.
        /// </summary>
        private DateTime _lastRead = DateTime.UtcNow;

        public DateTime LastRead { 
            get
            {
                lock (lastreadlock)
                {
                    return _lastRead;
                }
            }
            set
            {
                lock (lastreadlock)
                {
                    _lastRead = value;
                }
            }
        }

        /// <summary>
        /// Added to _timeout in ReadSingleResp when no wait is given; DoBgReadReserved also uses it
        /// as its polling sleep.
        /// </summary>
        private TimeSpan defaultWait = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Only stores settings; Connect must succeed before any command, or SendCmd throws
        /// NotConnected.
        /// </summary>
        public RfidReader(string hostname, ushort port, TimeSpan timeout, bool readReserv, string reservReadPrefix)
        {
            _hostname = hostname;
            _port = port;
            _timeout = timeout;
            _readReserv = readReserv;
            _forcePrefix = reservReadPrefix;
        }

        /// <summary>
        /// Same send-then-wait pattern as the methods below. A missing answer or a device error
        /// code surfaces from ReadSingleResp as an RfidException, and here the Ok flag is not
        /// checked.
        /// </summary>
        public string GetDeviceID()
        {
            SendCmd(Command.Get_Module_Id);
            var r = ReadSingleResp<ModuleId>(Command.Get_Module_Id);
            return r.Id;
        }

        /// <summary>
        /// Returns false when the device answers not-Ok; the setters below throw CommandFail in
        /// that case instead, so they can only return true.
        /// </summary>
        public bool SetRelay(bool on)
        {
            SendCmd(Command.Relay_Setup, new RelayParams(on));
            var r = ReadSingleResp<SimpleData>(Command.Relay_Setup);
            return r.Ok;
        }

        public bool SetRFLink(RfLink rfLink)
        {
            SendCmd(Command.Set_Recommended_Rf_Link_Combination, new SetRfLinkParams(false, rfLink));
            var r = ReadSingleResp<SimpleData>(Command.Set_Recommended_Rf_Link_Combination);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Ok;
        }

        public RfLink GetRFLink()
        {
            SendCmd(Command.Get_Recommended_Rf_Link_Combination_Settings);
            var r = ReadSingleResp<RfLinkCfg>(Command.Get_Recommended_Rf_Link_Combination_Settings);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.RfLink;
        }

        public bool SetMultiMode(MultiReadMode readMode, byte userStartWordNo = 0, byte userLenWord = 0)
        {
            SendCmd(Command.Set_To_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time, new EpcTidUserReadParams(false, readMode, userStartWordNo, userLenWord));
            var r = ReadSingleResp<SimpleData>(Command.Set_To_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Ok;
        }

        public MultiReadMode GetMultiMode()
        {
            SendCmd(Command.Get_And_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time, new EmptyWordParams());
            var r = ReadSingleResp<EpcTidUserRead>(Command.Get_And_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Mode;
        }

        public bool SetFastId(bool enable)
        {
            SendCmd(Command.Setting_Fastid_Function, new SetFastidParams(enable));
            var r = ReadSingleResp<SimpleData>(Command.Setting_Fastid_Function);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Ok;
        }

        public bool GetFastId()
        {
            SendCmd(Command.Get_Fastid_Function_Status, new EmptyWordParams());
            var r = ReadSingleResp<FastId>(Command.Get_Fastid_Function_Status);
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Enabled;
        }

        /// <summary>
        /// Sends one command per antenna and waits _timeout plus 2 s for each. The first failure
        /// throws after earlier antennas were already set. An empty list sends nothing and returns
        /// true.
        /// </summary>
        public bool SetPowers(List<AntPower> powers)
        {
            foreach (var item in powers)
            {
                SendCmd(Command.Set_Transmit_Power, new SetTransmitPowerParams(item.Number, item.Power));
                var r = ReadSingleResp<SimpleData>(Command.Set_Transmit_Power, TimeSpan.FromSeconds(2));
                if (!r.Ok)
                    throw new RfidException(FailType.CommandFail);
            }

            return true;
        }

        /// <summary>
        /// Converts the device's per-antenna list into AntPower entries, with Power taken from
        /// ReadPowerDbm.
        /// </summary>
        public List<AntPower> GetPowers()
        {
            SendCmd(Command.Get_Current_Device_Transmit_Power);
            var r = ReadSingleResp<TransmitPower>(Command.Get_Current_Device_Transmit_Power);
            return r.Powers.Select(x => new AntPower { Number = x.AntennaId, Power = x.ReadPowerDbm }).ToList();
        }

        public byte[] GetEnabledAntennas()
        {
            SendCmd(Command.Get_Current_Device_Antenna_Settings);
            var r = ReadSingleResp<AntennasSetup>(Command.Get_Current_Device_Antenna_Settings);
            return r.EnabledAntennas;
        }

        /// <summary>
        /// Also waits _timeout plus 2 s, like SetPowers.
        /// </summary>
        public bool SetEnabledAntennas(byte[] enabledAntennas)
        {
            SendCmd(Command.Antenna_Setup, new SetAntennaSetupParams(true, enabledAntennas));
            var r = ReadSingleResp<SimpleData>(Command.Antenna_Setup, TimeSpan.FromSeconds(2));
            if (!r.Ok)
                throw new RfidException(FailType.CommandFail);
            return r.Ok;
        }

        /// <summary>
        /// При установлении Socket <see cref="Connect"/> создаётся поток для приёма всех пакетов и их разбора.
        /// Пакеты, ответы на команды скидываются в <see cref="FrameStream" /> <see cref="ReadSingleResp"/> для чтения ответа на команду.
        /// </summary>
        private void StartCmdRecv()
        {
            // Stops a receive loop left from an earlier connection, so two threads never read the
            // same socket.
            _cmdCancelToken.Cancel();
            _cmdCancelToken = new CancellationTokenSource();
            var token = _cmdCancelToken.Token;
            new Thread(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Item2 true means not connected or nothing to read yet. Item1 null with
                        // Item2 false means a header byte did not match; that byte is already
                        // consumed, so the next pass resynchronises one byte further on.
                        var fr = ReadFrame();

                        if (fr.Item2)
                        {
                            Thread.Sleep(50);
                            continue;
                        }

                        if (fr.Item1 != null)
                        {
                            // Any frame, not only tag frames, refreshes LastRead, which the
                            // owner's watchdog uses to detect a silent device.
                            LastRead = DateTime.UtcNow;
                            frames.PutFrame(fr.Item1);
                        }
                    }
                    catch (RfidException ex)
                    {
                        // Nothing to read from a readable socket: the device closed the connection.
                        if (ex.Fail == FailType.EmptyRead)
                        {
                            onConnectionLost();
                            break;
                        }

                        //fatal err
                        onReadErr(ex);
                        // Network failures and short frames are reported, but the loop keeps
                        // running and tries the next read.
                        StopInventory();
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Модуль постоянно опрашивает все доступные метки.
        /// Метки отдаются в <see cref="RfidReader.OnTagRead"/>
        /// </summary>
        public void StartInventory()
        {
            // Runs before _isRunned is set, so SendCmd accepts it. A second StartInventory without
            // StopInventory throws InventoryRunned here, before any thread starts. No answer is
            // read here, because search frames are consumed by DoBgTagsProcess.
            SendCmd(Command.Continuous_Tag_Search, new ContinuousTagSearchParams(0));
            lock (_rootLock)
                _isRunned = true;

            // Both workers share this token, so a single cancel in StopInventory ends them
            // together.
            _readCancelToken.Cancel();
            _readCancelToken = new CancellationTokenSource();
            var token = _readCancelToken.Token;
            var tagsThread = new Thread(() => DoBgTagsProcess(token));
            tagsThread.IsBackground = true;
            tagsThread.Start();

            if (_readReserv)
            {
                var reservedThread = new Thread(() => DoBgReadReserved(token));
                reservedThread.IsBackground = true;
                reservedThread.Start();
            }
        }

        /// <summary>
        /// Every 200 ms it takes all queued tags. An EPC with a cached value at most 10 s old
        /// reuses it; the rest are read from the device. Example: a value cached at t=0 is reused
        /// for the tag at t=8 and read again at t=12. Only tags with a value, cached or freshly
        /// read, are reported.
        /// </summary>
        private void DoBgReadReserved(CancellationToken token)
        {
            TimeSpan cacheTime = TimeSpan.FromSeconds(10);
            TimeSpan cacheCheckTime = TimeSpan.FromSeconds(60);
            DateTime lastCacheCheck = DateTime.UtcNow;
            var withReserv = new List<Tuple<SingleTag, string>>(100);
            var toRead = new List<SingleTag>(100);
            var reservCache = new Dictionary<string, Tuple<DateTime, string>>();
            while (_isRunned && !token.IsCancellationRequested)
            {
                Thread.Sleep(defaultWait);
                var tagsToRead = _tagsToReadReserv.TryPopAll();
                if (tagsToRead.Length == 0)
                    continue;
                var dt = DateTime.UtcNow;
                withReserv.Clear();
                toRead.Clear();

                foreach (var tag in tagsToRead)
                {
                    if (reservCache.TryGetValue(tag.Epc, out Tuple<DateTime, string> cached) && dt - cached.Item1 <= cacheTime)
                        withReserv.Add(new Tuple<SingleTag, string>(tag, cached.Item2));
                    else
                        toRead.Add(tag);
                }

                // Pruning runs once per 60 s and keeps entries strictly younger than 10 s. An
                // entry exactly 10 s old is still usable in the test above but is dropped here.
                if (dt - lastCacheCheck > cacheCheckTime)
                {
                    reservCache = reservCache.Where(x => dt - x.Value.Item1 < cacheTime).ToDictionary(x => x.Key, x => x.Value);
                    lastCacheCheck = DateTime.UtcNow;
                }

                // The search is paused only when some tag lacks a cached value; batches served
                // entirely from cache send no device commands.
                if (toRead.Count > 0)
                {
                    PauseInv();
                    ReadReserves(withReserv, toRead, reservCache, dt);
                    ResumeInv();
                }

                foreach (var tag in withReserv)
                    onTagRead(new TagInfo()
                    {
                        Epc = tag.Item1.Epc,
                        Tid = tag.Item1.HasTid ? tag.Item1.Tid : "",
                        Rssi = tag.Item1.Rssi,
                        AntNo = tag.Item1.AntNo,
                        Reserved = tag.Item2
                    });
            }
        }

        /// <summary>
        /// Reads one value per distinct EPC in toRead, sending with ignoreRun set because _isRunned
        /// stays true during the pause. Each answer is awaited for _timeout plus 200 ms. Failures
        /// and exceptions skip that tag only.
        /// </summary>
        private void ReadReserves(List<Tuple<SingleTag, string>> withReserv, List<SingleTag> toRead, Dictionary<string, Tuple<DateTime, string>> reservCache, DateTime dt)
        {
            var batchWatch = Stopwatch.StartNew();
            HashSet<string> set = new HashSet<string>();
            foreach (var tag in toRead)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + $"\tReadReserves [{tag.Epc}]");
                // Duplicate EPCs in one batch are read once.
                if (!set.Add(tag.Epc))
                    continue;
                var tagWatch = Stopwatch.StartNew();

                try
                {
                    SendCmd(Command.Reading_Data, new ReadTagDataParams(tag.EpcBytes, new byte[4], ReadBank.Reversed, 0, 4), true);
                    var r = ReadSingleResp<ReadTagDataResult>(Command.Reading_Data, TimeSpan.FromMilliseconds(200));
                    if (r.Ok)
                    {
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + $"\tReadReserves [{tag.Epc}] OK");
                        // The cache entry is stamped with the batch start time dt, not the moment
                        // this tag was read.
                        reservCache[tag.Epc] = new Tuple<DateTime, string>(dt, r.Data);
                        withReserv.Add(new Tuple<SingleTag, string>(tag, r.Data));
                    }
                    else
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + $"\tReadReserves [{tag.Epc}] FALSE");
                }
                catch (Exception)
                {
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + $"\tReadReserves [{tag.Epc}] ERROR");
                }

                Console.WriteLine($"sw1 time={tagWatch.Elapsed.TotalSeconds} s");
                // Checked after each distinct tag, so at most 11 are read per batch. Example: with
                // 15 distinct EPCs, 11 are read and the other 4 go unreported until the inventory
                // pushes them again.
                if (set.Count > 10)
                    break;
            }
            Console.WriteLine($"All time={batchWatch.Elapsed.TotalSeconds} s");
        }

        private void ResumeInv()
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("HH: mm:ss.fff") + "\tResumeInv Start");
                // ignoreRun is needed because _isRunned was never cleared by PauseInv. No answer
                // is read for the search command.
                SendCmd(Command.Continuous_Tag_Search, new ContinuousTagSearchParams(0), true);
                Console.WriteLine(DateTime.Now.ToString("HH: mm:ss.fff") + "\tResumeInv End");
            }
            catch (RfidException ex)
            {
                // The search did not restart, so inventory is marked stopped.
                onReadErr(ex);
                StopInventory();
            }
        }

        /// <summary>
        /// Any failure is swallowed, so ReadReserves proceeds even if the stop was not
        /// acknowledged. The send passes the running check because the command is
        /// Stop_Continuous_Tag_Searching.
        /// </summary>
        private void PauseInv()
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("HH: mm:ss.fff") + "\tPauseInv Start");
                SendCmd(Command.Stop_Continuous_Tag_Searching, null);
                ReadSingleResp<SimpleData>(Command.Stop_Continuous_Tag_Searching);
                Console.WriteLine(DateTime.Now.ToString("HH: mm:ss.fff") + "\tPauseInv End");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each iteration waits up to _timeout plus 100 ms for a search frame; EmptyRead only means
        /// none arrived, so the loop re-checks its flags. In reserved mode, tags without
        /// _forcePrefix are dropped here and never reported.
        /// </summary>
        private void DoBgTagsProcess(CancellationToken token)
        {
            while(_isRunned && !token.IsCancellationRequested)
            {
                try
                {
                    var r = ReadNextResp<SingleTag>(Command.Continuous_Tag_Search);
                    if (!_readReserv)
                        onTagRead(new TagInfo()
                        {
                            Epc = r.Epc,
                            Tid = r.HasTid ? r.Tid : "",
                            Rssi = r.Rssi,
                            AntNo = r.AntNo,
                            Reserved = ""
                        });
                    else
                    {
                        if (r.Epc.StartsWith(_forcePrefix))
                            _tagsToReadReserv.Push(r);
                    }
                }
                catch (RfidException ex)
                {
                    if (ex.Fail == FailType.EmptyRead)
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    //fatal err
                    onReadErr(ex);
                    StopInventory();
                }
            }
        }

        /// <summary>
        /// Останавливает сканирование при <see cref="StartInventory"/>
        /// </summary>
        public bool StopInventory(bool needFireStop = true)
        {
            // Cancelling first lets the workers exit. The stop command is allowed while running,
            // and its failures are ignored, so the method always clears _isRunned and returns
            // true.
            _readCancelToken.Cancel();
            try
            {
                SendCmd(Command.Stop_Continuous_Tag_Searching);
                ReadSingleResp<SimpleData>(Command.Stop_Continuous_Tag_Searching);
            }
            catch
            {

            }
            if (needFireStop)
                onStopInventory();
            lock (_rootLock)
                _isRunned = false;
            // Drops search frames still queued, so the next inventory does not start with stale
            // tags.
            frames.ClearAns(Command.Continuous_Tag_Search);
            return true;
        }

        private void onStopInventory()
        {
            OnStopInventory?.Invoke();
        }

        /// <summary>
        /// Устанавливает соединение и запускается поток на чтение пакетов в <see cref="StartCmdRecv"/>
        /// </summary>
        /// <exception cref="RfidException"></exception>
        public void Connect()
        {
            lock (_rootLock)
            {
                // Reconnecting over a live connection first tears down the old socket and receive
                // loop.
                if (_isConnected)
                    Disconnect();
                _isConnected = false;
            }

            Socket newSender = null;
            try
            {
                newSender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // These timeouts bound each blocking Receive in readBytes; an expiry there becomes
                // a NetworkFail.
                newSender.ReceiveTimeout = (int)_timeout.TotalMilliseconds;
                newSender.SendTimeout = (int)_timeout.TotalMilliseconds;

                newSender.Connect(_hostname, _port);

                lock (_rootLock)
                {
                    _sender = newSender;
                    _isConnected = true;
                }

                StartCmdRecv();
            }
            catch
            {
                // Disposes both the new socket and any previous one, then rethrows the original
                // exception unchanged, for example a SocketException rather than an RfidException.
                newSender?.Dispose();
                _sender?.Dispose();
                _sender = null;
                throw;
            }
        }

        /// <summary>
        /// Завершает соединение.
        /// </summary>
        public void Disconnect()
        {
            // Returns at once when not connected, so repeated calls do nothing.
            if (!_isConnected)
                return;

            // The receive thread may still be inside ReadFrame; on its next pass it finds
            // _isConnected false or its token cancelled and stops reading.
            _cmdCancelToken.Cancel();
            Socket s;
            lock (_rootLock)
            {
                s = _sender;
                _sender = null;
                _isConnected = false;
            }
            s.Shutdown(SocketShutdown.Both);
            s.Close();
            s.Dispose();
        }

        private void onTagRead(TagInfo tag)
        {
            OnTagRead?.Invoke(tag);
        }
        private void onReadErr(RfidException ex)
        {
            OnReadErr?.Invoke(ex);
        }
        private void onConnectionLost()
        {
            OnConnectionLost?.Invoke();
        }

        private void SendCmd(Command cmd, IFrameData p = null, bool ignoreRun = false)
        {
            // Old answers for this command are cleared before sending, so ReadSingleResp can only
            // pick up a reply that arrives after this send.
            frames.ClearAns(cmd);
            var frame = Packet.CreateFrame(cmd, p);

            lock (_rootLock)
            {
                if (!_isConnected)
                    throw new RfidException(FailType.NotConnected);

                // While inventory runs, only Stop_Continuous_Tag_Searching passes unless ignoreRun
                // is set.
                if (!ignoreRun && _isRunned && cmd != Command.Stop_Continuous_Tag_Searching)
                    throw new RfidException(FailType.InventoryRunned);

                int sent;
                try
                {
                    sent = _sender.Send(frame);
                }
                catch (Exception ex)
                {
                    throw new RfidException(ex, FailType.NetworkFail);
                }
                  
                // A partial send is treated as a failure rather than resent.
                if (sent != frame.Length)
                    throw new RfidException(FailType.FrameSendFail);
            }
        }

        /// <summary>
        /// Takes the first queued answer for the command and discards any later ones. A non-Ok
        /// device error code is thrown as FrameDataError, with the code name in the message.
        /// </summary>
        private T ReadSingleResp<T>(Command cmd, TimeSpan? wait = null) where T : IAnswerData, new()
        {
            lock (_rootLock)
            {
                if (!_isConnected)
                    throw new RfidException(FailType.NotConnected);
            }
            // The wait is _timeout plus the given wait, or plus defaultWait (200 ms) when none is
            // given.
            var frame = frames.GetFrameSingleAns(cmd, _timeout + (wait ?? defaultWait));
            if (frame == null)
                throw new RfidException(FailType.EmptyRead);
            
            var r = Packet.ParseAnswer<T>(cmd, frame);

            if (r.Item1 != ErrorCode.Ok)
                throw new RfidException(r.Item1.ToString(), FailType.FrameDataError);

            return r.Item2;
        }


        /// <summary>
        /// Unlike ReadSingleResp, it leaves later frames queued, which suits the stream of search
        /// results. Its extra wait is fixed at 100 ms.
        /// </summary>
        private T ReadNextResp<T>(Command cmd) where T : IAnswerData, new()
        {
            lock (_rootLock)
            {
                if (!_isConnected)
                    throw new RfidException(FailType.NotConnected);
            }
            var frame = frames.GetFrameNextAns(cmd, _timeout + TimeSpan.FromMilliseconds(100));
            if (frame == null)
                throw new RfidException(FailType.EmptyRead);
            var r = Packet.ParseAnswer<T>(cmd, frame);
            if (r.Item1 != ErrorCode.Ok)
                throw new RfidException(r.Item1.ToString(), FailType.FrameDataError);
            return r.Item2;
        }

        /// <summary>
        /// Читает 2 байта заголовка и длину ответа.
        /// Если смещение от заголовка, то сдвигается к нему перед чтением.
        /// </summary>
        private Tuple<byte[], bool> ReadFrame()
        {
            byte[] res;
            lock (_rootLock)
            {
                if (!_isConnected)
                    return new Tuple<byte[], bool>(null, true);

                // Returns (null, true) when nothing is buffered and the socket is open, which makes
                // the receive loop sleep 50 ms; a socket closed by the device reads 0 bytes below.
                // The whole frame is read under _rootLock, so Send calls wait while a frame is
                // being received.
                if (_sender.Available == 0 && !_sender.Poll(0, SelectMode.SelectRead))
                    return new Tuple<byte[], bool>(null, true);
                var b1 = readBytes(1);
                if (b1[0] != 0xC8)
                    return new Tuple<byte[], bool>(null, false);
                var b2 = readBytes(1);
                if (b2[0] != 0x8C)
                    return new Tuple<byte[], bool>(null, false);

                byte[] lenBytes = readBytes(2);
                // The length is big-endian and counts the whole frame, including the two header
                // bytes and the two length bytes. Example: 0x00 0x0A gives 10, and 10 - 2 - 2 = 6
                // more bytes are read.
                int len = (lenBytes[0] << 8) + lenBytes[1];
                byte[] rest = readBytes(len - 2 - lenBytes.Length);

                res = new byte[len];
                res[0] = b1[0];
                res[1] = b2[0];
                lenBytes.CopyTo(res, 2);
                rest.CopyTo(res, 4);
            }

            return new Tuple<byte[], bool>(res, false);
        }

        /// <summary>
        /// Loops until cnt bytes arrive or Receive returns 0. Zero bytes in total means the peer
        /// closed the connection, which the receive loop treats as a lost connection.
        /// </summary>
        private byte[] readBytes(int cnt)
        {
            byte[] b = new byte[cnt];
            int received = 0, got;
            try
            {
                do
                    received += got = _sender.Receive(b, received, cnt - received, SocketFlags.None);
                while (got > 0 && received < cnt);
            }
            catch (Exception ex)
            {
                throw new RfidException(ex, FailType.NetworkFail);
            }

            if (received == 0)
                throw new RfidException(FailType.EmptyRead);

            // Receive may return fewer bytes than asked while more are on the way, so it is called
            // again until the frame part is complete; only a connection closed mid-frame leaves it
            // short.
            if (received != b.Length)
                throw new RfidException(FailType.FrameSendFail);

            return b;
        }
    }
}
