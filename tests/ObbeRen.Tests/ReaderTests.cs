using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BRIVONEX.Settings;
using DeviceStandIn;
using ExportPluginsTypes;
using ServiceCore.Core;
using Xunit;

namespace ObbeRen.Tests
{
    /// <summary>
    /// The ObbeRen plugin loaded from a plugins folder and run by ReaderProcessor and
    /// EventsFlowProcessor, built here with the test's own licence predicate, against the
    /// stand-in device on 127.0.0.1.
    /// </summary>
    public class ReaderTests : IDisposable
    {
        static readonly string dir = Path.Combine(Path.GetTempPath(), "obberen-tests-" + Guid.NewGuid().ToString("N"));
        static readonly List<TagReadInfo> sunk = new List<TagReadInfo>();

        // ServiceCore's internals are reached by reflection: its InternalsVisibleTo items are not
        // emitted while Directory.Build.props turns GenerateAssemblyInfo off.
        static readonly Assembly core = typeof(PluginsContainer).Assembly;
        static FieldInfo Static(string type, string field) => core.GetType(type, true).GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method).Invoke(target, args);
        static object readers;
        static Dictionary<int, IRfidPortalReader> allreaders => (Dictionary<int, IRfidPortalReader>)readers.GetType().GetField("allreaders").GetValue(readers);

        static ReaderTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "plugins"));
            File.Copy(typeof(global::ObbeRen.api.MultiReadMode).Assembly.Location, Path.Combine(dir, "plugins", "ReaderObbeRen.dll"));
            Static("ServiceCore.Program", "AssemblyPath").SetValue(null, dir);
            core.GetType("ServiceCore.CoreService").GetMethod("InitResolver").Invoke(null, null);
            var plugins = new PluginsContainer(Console.WriteLine);
            Static("ServiceCore.CoreService", "plugins").SetValue(null, plugins);
            plugins.LoadPlugins();
            plugins.flowblocksFabrics["Sink"] = new SinkFabric();
        }

        readonly Lines deviceOut = new Lines();
        readonly TagFeed feed = new TagFeed();
        readonly ObbeRenDevice device;

        public ReaderTests()
        {
            device = new ObbeRenDevice(0, feed, deviceOut);
            device.Start();
        }

        public void Dispose()
        {
            Call(readers, "StopAll");
            foreach (var id in allreaders.Keys.ToList())
                Call(readers, "RemoveReader", id);
            device.Stop();
        }

        /// <summary>Reader block 1 on the stand-in, antennas 1 and 2 on; its output 1 (antenna 2) feeds the sink, block 2.</summary>
        void StartService(Func<string, bool> lic)
        {
            var settings = new SettingsHolder(Console.WriteLine, new FileSettings(Path.Combine(dir, Guid.NewGuid() + ".xml")));
            var r = settings.GetArr("Readers").AddNew();
            r.Set("PluginName", "ObbeRen");
            r.Set("blockid", 1);
            r.Set("Address", "127.0.0.1");
            r.Set("TcpPort", device.Port);
            r.Set("AntennaPower1", "30");
            r.Set("AntennaPower2", "25");
            r.Set("ReadPeriod", 50);
            var flow = settings.GetSub("EventsFlow");
            var b = flow.GetArr("Blocks").AddNew();
            b.Set("PluginName", "Sink");
            b.Set("blockid", 2);
            var l = flow.GetArr("Lines").AddNew();
            l.Set("fromblock", 1);
            l.Set("fromout", 1);
            l.Set("toblock", 2);
            l.Set("toin", 0);
            settings.Update();
            lock (sunk) sunk.Clear();
            Action<string> log = Console.WriteLine;
            readers = Activator.CreateInstance(core.GetType("RfidNavigator.ReaderProcessor"), settings, log, lic);
            Static("ServiceCore.CoreService", "readers").SetValue(null, readers);
            Static("ServiceCore.CoreService", "eventsflow").SetValue(null,
                Activator.CreateInstance(core.GetType("ServiceCore.EventCore.EventsFlowProcessor"), settings, log, lic));
            Call(readers, "StartAll");
        }

        static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
                if (condition())
                    return true;
            return condition();
        }

        [Fact]
        public void FedTagsReachTheMappedOutputAndGpoPulsesTheRelay()
        {
            StartService(x => true);
            var reader = allreaders[1];
            Assert.True(WaitFor(() => reader.Status() == RunStates.Connected), string.Join("\n", reader.GetLogs()));
            Assert.True(deviceOut.Has("power antenna 2 = 25 dBm"));

            feed.Add("3000AABB E2801160 1 -61.5");
            feed.Add("3000CCDD E2801161 2 -58.2");
            Assert.True(WaitFor(() => { lock (sunk) return sunk.Count > 0; }));
            Thread.Sleep(300);
            TagReadInfo tag;
            lock (sunk)
            {
                Assert.Single(sunk);
                tag = sunk[0];
            }
            Assert.Equal("3000CCDD", tag.Epc);
            Assert.Equal("E2801161", tag.Tid);
            Assert.Equal(2, tag.AntennaPort);
            Assert.Equal(-58.2, tag.Rssi, 3);
            Assert.Equal(1, tag.ReaderBlockId);

            reader.PulseGpo(1);
            var relay = deviceOut.All().Where(x => x.Contains("relay")).ToList();
            Assert.Equal(new[] { "obberen: relay on", "obberen: relay off" }, relay);
            Assert.Equal(RunStates.Connected, reader.Status());
        }

        [Fact]
        public void RefusedDeviceLicenceStartsNoInventory()
        {
            // The plugin itself passes; the hash of this device does not.
            StartService(x => x == "ObbeRen");
            var reader = allreaders[1];
            Assert.True(WaitFor(() => reader.GetLogs().Any(x => x.Contains("not licensed reader"))));
            Assert.True(deviceOut.Has("connected"));
            Assert.False(deviceOut.Has("inventory started"));
            Assert.NotEqual(RunStates.Connected, reader.Status());
        }

        class Lines : TextWriter
        {
            readonly List<string> all = new List<string>();
            public override Encoding Encoding => Encoding.UTF8;
            public override void WriteLine(string value) { lock (all) all.Add(value); }
            public List<string> All() { lock (all) return all.ToList(); }
            public bool Has(string text) => All().Any(x => x.Contains(text));
        }

        class SinkFabric : AFlowBlockPluginFabric
        {
            public override string PluginName() => "Sink";
            public override IFlowBlock CreateBlock(int BlockId) => new Sink();
        }

        /// <summary>A flow block whose input 0 keeps what it receives.</summary>
        class Sink : AFlowBlock
        {
            public override int BlockId() => 2;
            public override string Caption() => "Sink";
            public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p) => p;
            public override int InCount() => 1;
            public override int OutCount() => 0;
            public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller) { }
            public override void OnOtherDelete(IFlowBlock block) { }
            public override void OnOtherDisable(IFlowBlock block) { }
            public override void OnDisable() { }
            public override void OnDelete() { }
            public override void OnAllBlocksInited() { }
            public override void InPortsFill()
            {
                InPorts = new Dictionary<int, Action<List<TagReadInfo>>> { [0] = tags => { lock (sunk) sunk.AddRange(tags); } };
            }
        }
    }
}
