using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BRIVONEX.Settings;
using ExportPluginsTypes;
using ReaderDemo;

namespace Plugins.Tests
{
    /// <summary>
    /// Each test gets its own temp folder. A block's settings are a row of EventsFlow_Blocks in a
    /// SettingsHolder kept there, as EventsFlowProcessor hands them to the block.
    /// </summary>
    public abstract class InTempDir : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Plugins.Tests." + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected ISettingsHolder Cfg(params object[] kv)
        {
            var holder = new SettingsHolder(l => { }, new FileSettings(Path.Combine(Dir, "config.xml")));
            var row = holder.GetSub("EventsFlow").GetArr("Blocks").AddNew();
            for (int i = 0; i < kv.Length; i += 2)
                row.Set((string)kv[i], kv[i + 1]);
            return row;
        }

        /// <summary>
        /// The licence predicate the test gives: only the named plugins pass.
        /// </summary>
        protected static Func<string, bool> Lic(params string[] names)
        {
            return n => names.Contains(n);
        }

        /// <summary>
        /// A Demo reader whose output 0 is linked to input 0 of the block, as EventsFlowProcessor
        /// links them (MapOutAdd with the target's InPortsGet()[port]).
        /// </summary>
        protected IRfidPortalReader Source(IFlowBlock to)
        {
            var reader = new FDemo().CreateReader(7);
            reader.Init(Cfg("Name", "R7", "AntennaName1", "Door"), Lic(), null);
            reader.MapOutAdd(0, to.BlockId(), 0, to.InPortsGet()[0]);
            return reader;
        }

        protected static TagReadInfo Read(IRfidPortalReader reader, string epc, int antenna = 1)
        {
            return new TagReadInfo { DateRead = new DateTime(2020, 1, 2, 3, 4, 5), Epc = epc, Tid = "", AntennaPort = antenna, ReadCount = 1, ReaderBlockId = reader.BlockId(), reader = reader };
        }

        /// <summary>
        /// Sends the reads out of the reader's output 0 the way a reader does.
        /// </summary>
        protected static void Send(IFlowBlock from, params TagReadInfo[] reads)
        {
            foreach (var r in reads)
                from.SendToOut(0, r);
            from.FlushSend();
        }
    }

    /// <summary>
    /// Collects what an output port delivers.
    /// </summary>
    class Sink
    {
        readonly List<TagReadInfo> got = new List<TagReadInfo>();

        public void Put(List<TagReadInfo> reads)
        {
            lock (got) got.AddRange(reads);
        }

        public TagReadInfo[] All
        {
            get { lock (got) return got.ToArray(); }
        }

        public string[] Epcs
        {
            get { return All.Select(r => r.Epc).ToArray(); }
        }

        public TagReadInfo[] Wait(int count)
        {
            SpinWait.SpinUntil(() => All.Length >= count, 3000);
            return All;
        }
    }
}
