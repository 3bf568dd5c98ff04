// The service's reader side as the reader tests run it, compiled into each reader test project.
// Its state is static, one per test assembly: each project runs in its own test host process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BRIVONEX.Settings;
using ExportPluginsTypes;
using RfidNavigator;
using ServiceCore;
using ServiceCore.Core;
using ServiceCore.EventCore;
using Xunit;

namespace ReaderTests.Shared
{
    /// <summary>
    /// The plugins in plugins/ beside the tests, loaded as CoreService loads them, and one reader
    /// (block 1) run by ReaderProcessor and EventsFlowProcessor built with the test's own licence
    /// predicate, one of its outputs linked to the sink (block 2).
    /// </summary>
    static class ReaderHarness
    {
        /// <summary>What reached the sink since the last Run.</summary>
        public static BlockingCollection<TagReadInfo> Got;
        static ReaderProcessor readers;
        static string config;

        static ReaderHarness()
        {
            // CodeBase, not Location: xunit may run a shadow copy of the test assembly.
            Program.AssemblyPath = Path.GetDirectoryName(new Uri(typeof(ReaderHarness).Assembly.CodeBase).LocalPath);
            CoreService.InitResolver();
            CoreService.plugins = new PluginsContainer(Console.WriteLine);
            CoreService.plugins.LoadPlugins();
            CoreService.plugins.flowblocksFabrics["Sink"] = new SinkFabric();
        }

        /// <summary>Runs the reader with the given settings (name, value pairs), its output fromOut linked to the sink.</summary>
        public static IRfidPortalReader Run(string plugin, Func<string, bool> lic, int fromOut, params object[] set)
        {
            config = Path.Combine(Path.GetTempPath(), "reader-tests-" + Guid.NewGuid() + ".xml");
            var settings = new SettingsHolder(Console.WriteLine, new FileSettings(config));
            var r = settings.GetArr("Readers").AddNew();
            r.Set("PluginName", plugin);
            r.Set("blockid", 1);
            r.Set("Address", "127.0.0.1");
            for (int i = 0; i < set.Length; i += 2) r.Set((string)set[i], set[i + 1]);
            var flow = settings.GetSub("EventsFlow");
            var b = flow.GetArr("Blocks").AddNew();
            b.Set("PluginName", "Sink");
            b.Set("blockid", 2);
            var l = flow.GetArr("Lines").AddNew();
            l.Set("fromblock", 1);
            l.Set("fromout", fromOut);
            l.Set("toblock", 2);
            l.Set("toin", 0);
            settings.Update();
            Got = new BlockingCollection<TagReadInfo>();
            Action<string> log = Console.WriteLine;
            CoreService.readers = readers = new ReaderProcessor(settings, log, lic);
            CoreService.eventsflow = new EventsFlowProcessor(settings, log, lic);
            readers.StartAll();
            return readers.allreaders[1];
        }

        public static void Stop()
        {
            if (readers != null) readers.StopAll();
            readers = null;
            if (config != null) File.Delete(config);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
                if (condition())
                    return true;
            return condition();
        }

        public static TagReadInfo Next()
        {
            TagReadInfo t;
            Assert.True(Got.TryTake(out t, 10000), "no tag reached the sink");
            return t;
        }
    }

    class SinkFabric : AFlowBlockPluginFabric
    {
        public override string PluginName() => "Sink";
        public override IFlowBlock CreateBlock(int BlockId) => new Sink(BlockId, ReaderHarness.Got);
    }

    /// <summary>A flow block whose input 0 keeps what it receives.</summary>
    class Sink : AFlowBlock
    {
        readonly int id;
        readonly BlockingCollection<TagReadInfo> got;
        public Sink(int id, BlockingCollection<TagReadInfo> got) { this.id = id; this.got = got; }
        public override int BlockId() => id;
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
            InPorts = new Dictionary<int, Action<List<TagReadInfo>>> { [0] = l => l.ForEach(got.Add) };
        }
    }
}
