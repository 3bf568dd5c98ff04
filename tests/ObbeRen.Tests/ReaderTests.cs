using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DeviceStandIn;
using ExportPluginsTypes;
using Xunit;
using static ReaderTests.Shared.ReaderHarness;

namespace ObbeRen.Tests
{
    /// <summary>
    /// The ObbeRen plugin loaded from plugins/ beside the tests and run by ReaderProcessor and
    /// EventsFlowProcessor, built here with the test's own licence predicate, against the
    /// stand-in device on 127.0.0.1.
    /// </summary>
    public class ReaderTests : IDisposable
    {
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
            // The service is stopped first, and then the device it is connected to.
            Stop();
            device.Stop();
        }

        /// <summary>Reader block 1 on the stand-in, antennas 1 and 2 on; its output 1 (antenna 2) feeds the sink, block 2.</summary>
        IRfidPortalReader StartService(Func<string, bool> lic) =>
            Run("ObbeRen", lic, 1, "TcpPort", device.Port, "AntennaPower1", "30", "AntennaPower2", "25", "ReadPeriod", 50);

        [Fact]
        public void FedTagsReachTheMappedOutputAndGpoPulsesTheRelay()
        {
            // A predicate that accepts every name lets both the plugin licence and the device
            // licence pass.
            var reader = StartService(x => true);
            Assert.True(WaitFor(() => reader.Status() == RunStates.Connected), string.Join("\n", reader.GetLogs()));
            // The device reports the AntennaPower2 value that StartService passed, which shows the
            // settings reached the hardware.
            Assert.True(deviceOut.Has("power antenna 2 = 25 dBm"));

            // Each feed line holds EPC, TID, antenna and RSSI, as the assertions below read them
            // back; only antenna 2 is mapped to the sink.
            feed.Add("3000AABB E2801160 1 -61.5");
            feed.Add("3000CCDD E2801161 2 -58.2");
            Assert.True(WaitFor(() => Got.Count > 0));
            // After the first tag arrives, the extra pause gives a wrongly routed antenna 1 tag
            // time to show up before Assert.Single checks the count.
            Thread.Sleep(300);
            var tag = Assert.Single(Got);
            Assert.Equal("3000CCDD", tag.Epc);
            Assert.Equal("E2801161", tag.Tid);
            Assert.Equal(2, tag.AntennaPort);
            // RSSI is compared to three decimal places.
            Assert.Equal(-58.2, tag.Rssi, 3);
            Assert.Equal(1, tag.ReaderBlockId);

            // One pulse must switch the relay on and then off, in that order, and must leave the
            // connection up.
            reader.PulseGpo(1);
            var relay = deviceOut.All().Where(x => x.Contains("relay")).ToList();
            Assert.Equal(new[] { "obberen: relay on", "obberen: relay off" }, relay);
            Assert.Equal(RunStates.Connected, reader.Status());
        }

        [Fact]
        public void RefusedDeviceLicenceStartsNoInventory()
        {
            // The plugin itself passes; the hash of this device does not.
            var reader = StartService(x => x == "ObbeRen");
            // The device is refused only after the plugin has connected to it, so the connect is
            // logged but no inventory is ever started.
            Assert.True(WaitFor(() => reader.GetLogs().Any(x => x.Contains("not licensed reader"))));
            Assert.True(deviceOut.Has("connected"));
            Assert.False(deviceOut.Has("inventory started"));
            Assert.NotEqual(RunStates.Connected, reader.Status());
        }

        [Fact]
        public void BlockRefusedByThePluginLicenceStillHasACaption()
        {
            // Block id 3 is created directly from the class with null settings and a predicate
            // that refuses everything.
            var block = new ReaderObbeRen.ObbeRen(3);
            block.Init(null, x => false, null);
            Assert.Equal("Unknown", block.Caption());
            // OnDelete is called even on the refused block, and it must not throw.
            block.OnDelete();
        }

        /// <summary>
        /// A TextWriter that records only WriteLine(string) calls, under a lock, because the device
        /// writes from its own thread.
        /// </summary>
        class Lines : TextWriter
        {
            readonly List<string> all = new List<string>();
            public override Encoding Encoding => Encoding.UTF8;
            public override void WriteLine(string value) { lock (all) all.Add(value); }
            /// <summary>
            /// Returns a copy, so a caller can enumerate it while the device keeps writing.
            /// </summary>
            public List<string> All() { lock (all) return all.ToList(); }
            /// <summary>
            /// Matches a substring anywhere in any recorded line.
            /// </summary>
            public bool Has(string text) => All().Any(x => x.Contains(text));
        }
    }
}
