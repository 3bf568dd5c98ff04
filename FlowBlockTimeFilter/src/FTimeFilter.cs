/*
 * Forwards tag reads to output 0 at most once per timeout window for each group key, where the key
 * is the EPC, the TID, the antenna, the reader or a named parameter of the read. The plugin
 * factory creates blocks. Init reads the settings and picks a processing delegate and a key
 * delegate. For any trigger other than first read, Init also starts a background thread. OnInput
 * runs the chosen delegate under rootlock. Two dictionaries keyed by group hold the latest read
 * and the local time it was recorded, and the background loop emits a group's last read once that
 * group has been quiet longer than TimeoutMs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExportPluginsTypes;
using System.Media;

namespace FlowBlockTimeFilter
{
    /// <summary>
    /// Factory registered under the plugin name; each CreateBlock call returns a separate block
    /// with its own dictionaries and thread.
    /// </summary>
    public class FTimeFilter : AFlowBlockPluginFabric
    {
        public static bool Inited = false;

        public FTimeFilter()
        {
            // Resource unpacking is skipped only when Inited is true; nothing in this class sets
            // it.
            if (Inited) return;
            UncompressResources(typeof(FTimeFilter).Assembly.GetManifestResourceStream("FlowBlockTimeFilter.Res.static.zip"));
        }

        public override IFlowBlock CreateBlock(int BlockId)
        {
            return new TimeFilter(BlockId);
        }

        public override string PluginName() // вернет имя зарегистрированного плагина
        {
            return "TimeFilter";
        }
    }

    public class TimeFilter : AFlowBlock
    {
        int BlockIndex;
        BRIVONEX.Settings.ISettingsHolder settings;
        /// <summary>
        /// License check delegate; when it rejects "TimeFilter", Init returns before proc, group
        /// and settings are assigned.
        /// </summary>
        Func<string, bool> lic;
        int TimeoutMs;
        /// <summary>
        /// Latest read per group key; keys are added and removed together with prevreadsDt, so both
        /// dictionaries hold the same keys.
        /// </summary>
        Dictionary<string, TagReadInfo> prevreads;
        Dictionary<string, DateTime> prevreadsDt;
        Action<List<TagReadInfo>> proc;
        Func<TagReadInfo, string> group;
        /// <summary>
        /// Polled by BgFindLast each cycle; setting it and then calling Join is how every caller
        /// stops the loop.
        /// </summary>
        bool isStopProc = false;
        Thread leavefieldfinder = null;

        public TimeFilter(int BlockId)
        {
            this.BlockIndex = BlockId;
        }

        public override void Init(BRIVONEX.Settings.ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            this.lic = licCheck;
            if (!lic("TimeFilter"))
            {
                return;
            }

            // A running scan thread is stopped and joined before rootlock is taken, so it cannot
            // keep using the dictionaries that are about to be replaced.
            if (leavefieldfinder != null)
            {
                isStopProc = true;
                leavefieldfinder.Join();
                leavefieldfinder = null;
            }

            lock (rootlock)
            {
                prevreads = new Dictionary<string, TagReadInfo>();
                prevreadsDt = new Dictionary<string, DateTime>();
                // A TimeoutMs of 0 means any positive gap counts as expired.
                TimeoutMs = settings.Get<int>("TimeoutMs", 0);
                string triggerType = settings.Get<string>("TriggerType", "Первое чтение");
                bool isAbs = settings.Get<bool>("IsAbsolute", false);
                string groupBy = settings.Get<string>("GroupBy", "EPC");
                string groupByParam = settings.Get<string>("GroupByParam", "");
                CalcProc(triggerType, isAbs);
                CalcGroup(groupBy, groupByParam);
            }

            // Settings are stored only after Update; Caption reads them from this field.
            settings.Update();
            this.settings = settings;
        }

        /// <summary>
        /// Only the exact default first-read value selects a first-read mode; any other string,
        /// including an unknown one, selects last-read mode and starts the scan thread, with
        /// isStopProc cleared first so the new loop does not exit at once.
        /// </summary>
        private void CalcProc(string TriggerType,bool IsAbsolute)
        {
            switch(TriggerType)
            {
                case "Первое чтение":
                    if (IsAbsolute) proc = ProcFirstAbsolute;
                    else proc = ProcFirstRelative;
                    break;
                default:
                    proc = ProcLastRelative;
                    isStopProc = false;
                    leavefieldfinder = new Thread(BgFindLast);
                    leavefieldfinder.IsBackground = true;
                    leavefieldfinder.Start();
                    break;
            }
        }

        /// <summary>
        /// An unmatched groupby value leaves group unchanged; the parameter variants return "" when
        /// the key is absent, so all such reads fall into one shared group.
        /// </summary>
        private void CalcGroup(string groupby, string groupbyparam)
        {
            switch(groupby)
            {
                case "TID":
                    group = new Func<TagReadInfo, string>((rd) => rd.Tid);
                    break;
                case "Antenna":
                    // Key joins the reader block id and the antenna port, e.g. reader 3, port 2
                    // gives "3:2", so equal ports on different readers stay apart.
                    group = new Func<TagReadInfo, string>((rd) => rd.reader.BlockId().ToString() + ":" + rd.AntennaPort.ToString());
                    break;
                case "StrParam":
                    group = new Func<TagReadInfo, string>((rd) =>
                        {
                            lock (rd.stringSource)
                            {
                                if (rd.stringSource.ContainsKey(groupbyparam)) return rd.stringSource[groupbyparam];
                                return "";
                            }
                        });
                    break;
                case "ReaderIndex":
                    group = new Func<TagReadInfo, string>((rd) =>
                        {
                            return rd.reader.BlockId().ToString();
                        });
                    break;
                case "ObjParam":
                    group = new Func<TagReadInfo, string>((rd) =>
                    {
                        lock (rd.objectSource)
                        {
                            if (rd.objectSource.ContainsKey(groupbyparam)) return rd.objectSource[groupbyparam].ToString();
                            return "";
                        }
                    });
                    break;
                case "EPC":
                    group = new Func<TagReadInfo, string>((rd) => rd.Epc);
                    break;
                case "IntParam":
                    group = new Func<TagReadInfo, string>((rd) =>
                    {
                        lock (rd.intSource)
                        {
                            if (rd.intSource.ContainsKey(groupbyparam))
                            {
                                int n = rd.intSource[groupbyparam];
                                return n.ToString();
                            }
                            return "";
                        }
                    });
                    break;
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

        /// <summary>
        /// Absolute window: the timestamp changes only when a read is emitted, so suppressed reads
        /// do not extend the window. With TimeoutMs 1000, a read at 0 s is emitted, one at 0.6 s is
        /// dropped, and one at 1.1 s is emitted and starts a new window; the gap is rd.DateRead
        /// against the stored local clock time.
        /// </summary>
        private void ProcFirstAbsolute(List<TagReadInfo> reads)
        {
            foreach (TagReadInfo rd in reads)
            {
                string gr = group(rd);
                if (!prevreads.ContainsKey(gr))
                {
                    if (IsMappedOut(0)) SendToOut(0, rd);
                    prevreads[gr] = rd;
                    prevreadsDt[gr] = DateTime.Now;
                }
                else
                {
                    TimeSpan tm = rd.DateRead - prevreadsDt[gr];
                    if (tm > TimeSpan.FromMilliseconds(TimeoutMs))
                    {
                        if (IsMappedOut(0)) SendToOut(0, rd);
                        prevreads[gr] = rd;
                        prevreadsDt[gr] = DateTime.Now;
                    }
                }
            }
            this.FlushSend();
        }

        /// <summary>
        /// Relative window: every read refreshes the timestamp, so a tag seen without a break is
        /// emitted once. With TimeoutMs 1000, reads at 0, 0.6 and 1.2 s emit only the first; a read
        /// at 2.5 s after silence is emitted again.
        /// </summary>
        private void ProcFirstRelative(List<TagReadInfo> reads)
        {
            foreach (TagReadInfo rd in reads)
            {
                string gr = group(rd);
                if (!prevreads.ContainsKey(gr))
                {
                    if (IsMappedOut(0)) SendToOut(0, rd);
                    prevreads[gr] = rd;
                    prevreadsDt[gr] = DateTime.Now;
                }
                else
                {
                    TimeSpan tm = DateTime.Now - prevreadsDt[gr];
                    // Timestamp and read are updated before the send check, so even a suppressed
                    // read extends the window.
                    prevreads[gr] = rd;
                    prevreadsDt[gr] = DateTime.Now;
                    if (tm > TimeSpan.FromMilliseconds(TimeoutMs) && IsMappedOut(0)) SendToOut(0, rd);
                }
            }
            this.FlushSend();
        }

        /// <summary>
        /// Records only the newest read per group and sends nothing; BgFindLast emits the read once
        /// the group goes quiet.
        /// </summary>
        private void ProcLastRelative(List<TagReadInfo> reads)
        {
            foreach (TagReadInfo rd in reads)
            {
                prevreads[group(rd)] = rd;
                prevreadsDt[group(rd)] = DateTime.Now;
            }
        }

        private void BgFindLast()
        {
            // Expired keys are collected and then removed after the scan, because removing them
            // while enumerating Keys would throw.
            List<string> toDelete = new List<string>();

            while (!isStopProc)
            {
                lock (rootlock)
                {
                    toDelete.Clear();
                    DateTime now = DateTime.Now;
                    foreach (string s in prevreadsDt.Keys)
                    {
                        TimeSpan age = now - prevreadsDt[s];
                        if (age > TimeSpan.FromMilliseconds(TimeoutMs))
                        {
                            // Emission happens inside rootlock, so a new read for the same group
                            // cannot arrive between the send and the removal.
                            if (IsMappedOut(0)) SendToOut(0, prevreads[s]);
                            toDelete.Add(s);
                        }
                    }
                    this.FlushSend();

                    foreach (string s in toDelete)
                    {
                        prevreads.Remove(s);
                        prevreadsDt.Remove(s);
                    }
                }

                // With the 200 ms pause, a group is reported between TimeoutMs and about TimeoutMs
                // plus 200 ms after its last read, plus any wait for the lock.
                Thread.Sleep(200);
            }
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
            return 1;
        }

        /// <summary>
        /// The lock serializes input batches with the background scan and with Init swapping the
        /// dictionaries and delegates.
        /// </summary>
        private void OnInput(List<TagReadInfo> reads)
        {
            lock(rootlock)
            {
                proc(reads);
            }
        }

        public override void InPortsFill()
        {
            base.InPortsFill();
            // Port 0 is the only input and takes a whole batch of reads per call.
            InPorts[0] = new Action<List<TagReadInfo>>(OnInput);
        }

        public override void OnOtherDelete(IFlowBlock block)
        {
        }

        public override void OnOtherDisable(IFlowBlock block)
        {
        }

        /// <summary>
        /// Stops the scan thread as Init does; a later Init in last-read mode starts a fresh one.
        /// </summary>
        public override void OnDisable()
        {
            if (leavefieldfinder != null)
            {
                isStopProc = true;
                leavefieldfinder.Join();
                leavefieldfinder = null;
            }
        }

        /// <summary>
        /// Same shutdown as OnDisable, so the background thread does not outlive the block.
        /// </summary>
        public override void OnDelete()
        {
            if (leavefieldfinder != null)
            {
                isStopProc = true;
                leavefieldfinder.Join();
                leavefieldfinder = null;
            }
        }

        public override void OnAllBlocksInited()
        {
        }
    }
}
