using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRIVONEX.Settings;
using DeviceStandIn;
using ExportPluginsTypes;
using ServiceCore.Core;
using Xunit;

namespace Clou.Tests
{
    /// <summary>A flow block that keeps what reaches its one input.</summary>
    class Sink : AFlowBlock
    {
        readonly int id;
        readonly BlockingCollection<TagReadInfo> got;
        public Sink(int id, BlockingCollection<TagReadInfo> got) { this.id = id; this.got = got; }
        public override int BlockId() { return id; }
        public override string Caption() { return "Sink"; }
        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p) { throw new NotSupportedException(); }
        public override int InCount() { return 1; }
        public override int OutCount() { return 0; }
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller) { }
        public override void OnOtherDelete(IFlowBlock block) { }
        public override void OnOtherDisable(IFlowBlock block) { }
        public override void OnDisable() { }
        public override void OnDelete() { }
        public override void OnAllBlocksInited() { }
        public override void InPortsFill()
        {
            InPorts = new Dictionary<int, Action<List<TagReadInfo>>> { { 0, l => l.ForEach(got.Add) } };
        }
    }

    class SinkFabric : AFlowBlockPluginFabric
    {
        public readonly BlockingCollection<TagReadInfo> Got = new BlockingCollection<TagReadInfo>();
        public override IFlowBlock CreateBlock(int BlockId) { return new Sink(BlockId, Got); }
        public override string PluginName() { return "Sink"; }
    }

    public class ClouReaderTests : IDisposable
    {
        const int ReaderId = 1, SinkId = 2;
        static readonly string dir = Path.GetDirectoryName(new Uri(typeof(ClouReaderTests).Assembly.CodeBase).LocalPath);

        static readonly PluginsContainer plugins = new PluginsContainer(s => { });

        // ServiceCore's internal types are reached by reflection: its InternalsVisibleTo items
        // are not written, since GenerateAssemblyInfo is off.
        static readonly Assembly core = typeof(PluginsContainer).Assembly;
        static Type Core(string name) { return core.GetType(name, true); }
        static object Call(object o, string method, params object[] args)
        {
            return (o as Type ?? o.GetType()).GetMethod(method).Invoke(o is Type ? null : o, args);
        }
        static void SetStatic(string type, string field, object value) { Core(type).GetField(field).SetValue(null, value); }

        static ClouReaderTests()
        {
            SetStatic("ServiceCore.Program", "AssemblyPath", dir);
            Call(Core("ServiceCore.CoreService"), "InitResolver");
            SetStatic("ServiceCore.CoreService", "plugins", plugins);
            plugins.LoadPlugins();
        }

        readonly TagFeed feed = new TagFeed();
        readonly ClouDevice device;
        readonly SinkFabric sink = new SinkFabric();
        object readers;

        public ClouReaderTests()
        {
            device = new ClouDevice(0, "00-11-22-33-44-55", feed);
            device.Start();
            plugins.flowblocksFabrics["Sink"] = sink;
        }

        public void Dispose()
        {
            if (readers != null) Call(readers, "StopAll");
            device.Stop();
        }

        /// <summary>Runs one reader with the given settings and output links to the sink.</summary>
        IRfidPortalReader Run(string plugin, Func<string, bool> lic, Dictionary<string, object> set, params int[] outs)
        {
            var file = Path.Combine(Path.GetTempPath(), "clou-" + Guid.NewGuid() + ".xml");
            var settings = new SettingsHolder(s => { }, new FileSettings(file));
            var r = settings.GetArr("Readers").AddNew();
            r.Set("PluginName", plugin);
            r.Set("blockid", ReaderId);
            r.Set("Address", "127.0.0.1");
            r.Set("TcpPort", device.Port);
            foreach (var kv in set) r.Set(kv.Key, kv.Value);
            var flow = settings.GetSub("EventsFlow");
            var b = flow.GetArr("Blocks").AddNew();
            b.Set("PluginName", "Sink");
            b.Set("blockid", SinkId);
            foreach (var o in outs)
            {
                var l = flow.GetArr("Lines").AddNew();
                l.Set("fromblock", ReaderId);
                l.Set("fromout", o);
                l.Set("toblock", SinkId);
                l.Set("toin", 0);
            }
            Action<string> log = s => { };
            readers = Activator.CreateInstance(Core("RfidNavigator.ReaderProcessor"), settings, log, lic);
            SetStatic("ServiceCore.CoreService", "readers", readers);
            SetStatic("ServiceCore.CoreService", "eventsflow", Activator.CreateInstance(Core("ServiceCore.EventCore.EventsFlowProcessor"), settings, log, lic));
            Call(readers, "StartAll");
            return ((Dictionary<int, IRfidPortalReader>)readers.GetType().GetField("allreaders").GetValue(readers))[ReaderId];
        }

        static void WaitFor(Func<bool> cond)
        {
            for (int i = 0; i < 100 && !cond(); i++) Thread.Sleep(100);
            Assert.True(cond());
        }

        TagReadInfo Next()
        {
            TagReadInfo t;
            Assert.True(sink.Got.TryTake(out t, 5000), "no tag reached the sink");
            return t;
        }

        [Fact]
        public void C2_TagsWithTidReachTheOutputOfTheirAntenna()
        {
            var rdr = Run("ClouCL7206C2", x => true, new Dictionary<string, object> {
                { "AntennaPower1", 30 }, { "AntennaPower2", 30 }, { "AntennaPower3", 30 }, { "ReadTid", true } }, 1);
            feed.Add("E20000000000000000000003 E2801111 3 -60");
            feed.Add("E20000000000000000000002 E2802222 2 -55.5");
            var t = Next();
            WaitFor(() => rdr.Status() == RunStates.Connected);
            Assert.Contains("GPO 4=0", device.Received);
            Assert.Equal("E20000000000000000000002", t.Epc);
            Assert.Equal("E2802222", t.Tid);
            Assert.Equal(2, t.AntennaPort);
            Assert.Equal("Antenna 2", rdr.AntName(t.AntennaPort));
            Assert.Empty(sink.Got);
        }

        [Fact]
        public void C8_TagsWithReservedDataReachTheOutputOfTheirAntenna()
        {
            var rdr = Run("ClouCL7206C8", x => true, new Dictionary<string, object> {
                { "AntennaPower8", 25 }, { "ReadReserv", true } }, 7);
            feed.Add("E20000000000000000000008 E2808888 8 -40 00001111AAAABBBBCCCC");
            var t = Next();
            WaitFor(() => rdr.Status() == RunStates.Connected);
            Assert.Contains("GPO 4=0", device.Received);
            Assert.Equal("E20000000000000000000008", t.Epc);
            Assert.Equal(8, t.AntennaPort);
            Assert.Equal("00001111AAAABBBB", t.stringSource["Reserved"]);
        }

        [Theory]
        [InlineData("ClouCL7206C2")]
        [InlineData("ClouCL7206C8")]
        public void RefusedLicenceStartsNoInventory(string plugin)
        {
            var rdr = Run(plugin, x => x == plugin, new Dictionary<string, object> { { "AntennaPower1", 30 } }, 0);
            WaitFor(() => rdr.GetLogs().Any(l => l.Contains("not licensed reader")));
            Assert.Contains("MAC", device.Received);
            Assert.DoesNotContain(device.Received, c => c.StartsWith("INV") || c.StartsWith("POWER"));
            Assert.NotEqual(RunStates.Connected, rdr.Status());
        }
    }
}
