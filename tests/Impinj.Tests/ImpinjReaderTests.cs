// The Impinj readers as the service runs them: ReaderProcessor and EventsFlowProcessor built with
// the test's own licence predicate, the reader's output linked to a sink block, the plugin loaded
// from its DLL with its embedded SDK, and the stand-in device on a free port.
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

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Impinj.Tests
{
    public class ImpinjReaderTests : IDisposable
    {
        // ServiceCore's internals are reached by reflection: its InternalsVisibleTo items are not
        // written into the assembly while GenerateAssemblyInfo is off.
        static readonly Assembly core = typeof(PluginsContainer).Assembly;
        static readonly Type coreService = core.GetType("ServiceCore.CoreService", true);
        static object readers;

        static void SetCore(string field, object value) { coreService.GetField(field).SetValue(null, value); }
        static object New(string type, params object[] args) { return Activator.CreateInstance(core.GetType(type, true), args); }
        static object Call(object o, string method) { return o.GetType().GetMethod(method).Invoke(o, null); }

        static ImpinjReaderTests()
        {
            core.GetType("ServiceCore.Program", true).GetField("AssemblyPath").SetValue(null,
                Path.Combine(Path.GetDirectoryName(new Uri(typeof(ImpinjReaderTests).Assembly.CodeBase).LocalPath), "impinj"));
            coreService.GetMethod("InitResolver").Invoke(null, null);
            var plugins = new PluginsContainer(Console.WriteLine);
            SetCore("plugins", plugins);
            plugins.LoadPlugins();
            plugins.flowblocksFabrics["testsink"] = new SinkFabric();
        }

        readonly TagFeed feed = new TagFeed();
        readonly ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
        readonly string config = Path.GetTempFileName();
        ImpinjDevice device;

        void StartDevice(string model, int antennas)
        {
            device = new ImpinjDevice(0, "SN" + antennas, model, antennas, feed) { Print = printed.Enqueue };
            device.Start();
            Environment.SetEnvironmentVariable("IMPINJ_DEVICE_PORT", device.Port.ToString());
        }

        /// <summary>Runs one reader (block 1) whose output fromOut is linked to the sink (block 2).</summary>
        IRfidPortalReader RunReader(string plugin, int fromOut, Func<string, bool> lic, params string[] keyValues)
        {
            File.WriteAllText(config, "<SettingsData />");
            var settings = new SettingsHolder(x => { }, new FileSettings(config));
            var rdr = settings.GetArr("Readers").AddNew();
            rdr.Set("blockid", 1);
            rdr.Set("PluginName", plugin);
            rdr.Set("Address", "127.0.0.1");
            rdr.Set("AutoStopDuration", 200);
            for (int i = 0; i < keyValues.Length; i += 2) rdr.Set(keyValues[i], keyValues[i + 1]);
            var flow = settings.GetSub("EventsFlow");
            var sink = flow.GetArr("Blocks").AddNew();
            sink.Set("blockid", 2);
            sink.Set("PluginName", "testsink");
            var line = flow.GetArr("Lines").AddNew();
            line.Set("fromblock", 1); line.Set("fromout", fromOut); line.Set("toblock", 2); line.Set("toin", 0);
            settings.Update();

            Action<string> log = Console.WriteLine;
            readers = New("RfidNavigator.ReaderProcessor", settings, log, lic);
            SetCore("readers", readers);
            SetCore("eventsflow", New("ServiceCore.EventCore.EventsFlowProcessor", settings, log, lic));
            Call(readers, "StartAll");
            return ((Dictionary<int, IRfidPortalReader>)readers.GetType().GetField("allreaders").GetValue(readers))[1];
        }

        static void WaitFor(Func<bool> done, string what)
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done(), what);
        }

        static TagReadInfo NextTag()
        {
            TagReadInfo t;
            Assert.True(SinkBlock.Got.TryTake(out t, 10000), "no tag reached the output");
            return t;
        }

        public void Dispose()
        {
            if (readers != null) Call(readers, "StopAll");
            readers = null;
            if (device != null) device.Stop();
            TagReadInfo t;
            while (SinkBlock.Got.TryTake(out t)) { }
            File.Delete(config);
        }

        [Fact]
        public void R220_FedTagsReachTheirAntennasOutputWithTidAndRssi()
        {
            StartDevice("Speedway R220", 2);
            feed.Add("E20000000000000000000001 E2801100000000000000AAAA 1 -50");
            feed.Add("E20000000000000000000002 E2801100000000000000BBBB 2 -61.5");
            var reader = RunReader("impinj220", 1, x => true,
                "AntennaPower1", "30", "AntennaPower2", "30", "UseFastID", "True");

            var t = NextTag();
            Assert.Equal("E20000000000000000000002", t.Epc);
            Assert.Equal("E2801100000000000000BBBB", t.Tid);
            Assert.Equal(2, t.AntennaPort);
            Assert.Equal("Antenna 2", reader.AntName(t.AntennaPort));
            Assert.Equal(-61.5, t.Rssi);
            Assert.Equal(RunStates.Connected, reader.Status());
            Assert.Empty(SinkBlock.Got);
        }

        [Fact]
        public void R420_ReservedReadReachesTheOutputWithRssi()
        {
            StartDevice("Speedway R420", 4);
            feed.Add("E20000000000000000000003 - 3 -55.5 0011223344556677");
            RunReader("impinj420", 2, x => true, "AntennaPower3", "25.5", "ReadReserved", "True");

            var t = NextTag();
            Assert.Equal("E20000000000000000000003", t.Epc);
            Assert.Equal("00112233", t.stringSource["Reserved"]);
            Assert.Equal(3, t.AntennaPort);
            Assert.Equal(-55.5, t.Rssi);
        }

        [Fact]
        public void R220_OtherModelIsDroppedBeforeSettings()
        {
            StartDevice("Speedway R420", 2);
            var reader = RunReader("impinj220", 0, x => true);

            WaitFor(() => reader.GetLogs().Any(l => l.EndsWith("] error in reader model")), "model not refused");
            Assert.Equal(RunStates.LinkError, reader.Status());
            Assert.DoesNotContain(printed, p => p.StartsWith("settings applied"));
        }

        [Fact]
        public void RefusedSerialGetsNoSettings()
        {
            StartDevice("Speedway R420", 4);
            var reader = RunReader("impinj420", 0, x => x == "impinj420" || x == "testsink");

            WaitFor(() => reader.GetLogs().Any(l => l.EndsWith("] not licensed reader 1")), "serial not refused");
            Assert.Equal(RunStates.Failed, reader.Status());
            Assert.DoesNotContain(printed, p => p.StartsWith("settings applied"));
        }
    }

    class SinkFabric : AFlowBlockPluginFabric
    {
        public override IFlowBlock CreateBlock(int BlockId) { return new SinkBlock(); }
        public override string PluginName() { return "testsink"; }
    }

    /// <summary>A flow block with one input that keeps what reaches it.</summary>
    class SinkBlock : AFlowBlock
    {
        public static readonly BlockingCollection<TagReadInfo> Got = new BlockingCollection<TagReadInfo>();
        public override void InPortsFill()
        {
            InPorts = new Dictionary<int, Action<List<TagReadInfo>>> { { 0, l => l.ForEach(Got.Add) } };
        }
        public override int BlockId() { return 2; }
        public override string Caption() { return "sink"; }
        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p) { return null; }
        public override int InCount() { return 1; }
        public override int OutCount() { return 0; }
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller) { }
        public override void OnOtherDelete(IFlowBlock block) { }
        public override void OnOtherDisable(IFlowBlock block) { }
        public override void OnDisable() { }
        public override void OnDelete() { }
        public override void OnAllBlocksInited() { }
    }
}
