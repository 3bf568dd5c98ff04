using System;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using ExportPluginsTypes;
using Xunit;
using static ReaderTests.Shared.ReaderHarness;

namespace Clou.Tests
{
    public class ClouReaderTests : IDisposable
    {
        readonly TagFeed feed = new TagFeed();
        readonly ClouDevice device;

        public ClouReaderTests()
        {
            device = new ClouDevice(0, "00-11-22-33-44-55", feed);
            device.Start();
        }

        public void Dispose()
        {
            Stop();
            device.Stop();
        }

        [Fact]
        public void C2_TagsWithTidReachTheOutputOfTheirAntenna()
        {
            var rdr = Run("ClouCL7206C2", x => true, 1, "TcpPort", device.Port,
                "AntennaPower1", 30, "AntennaPower2", 30, "AntennaPower3", 30, "ReadTid", true);
            // Lines are EPC, TID, antenna and RSSI, separated by spaces. The antenna-3 tag is fed
            // first, yet the assertions expect the antenna-2 tag from Next and nothing left in
            // Got.
            feed.Add("E20000000000000000000003 E2801111 3 -60");
            feed.Add("E20000000000000000000002 E2802222 2 -55.5");
            var t = Next();
            Assert.True(WaitFor(() => rdr.Status() == RunStates.Connected));
            // A single-entry GPO command that sets output 4 low (eGPOState.Low is 0) must have
            // reached the device by the time the reader is connected.
            Assert.Contains("GPO 4=0", device.Received);
            Assert.Equal("E20000000000000000000002", t.Epc);
            Assert.Equal("E2802222", t.Tid);
            Assert.Equal(2, t.AntennaPort);
            Assert.Equal("Antenna 2", rdr.AntName(t.AntennaPort));
            Assert.Empty(Got);
        }

        [Fact]
        public void C8_TagsWithReservedDataReachTheOutputOfTheirAntenna()
        {
            var rdr = Run("ClouCL7206C8", x => true, 7, "TcpPort", device.Port, "AntennaPower8", 25, "ReadReserv", true);
            feed.Add("E20000000000000000000008 E2808888 8 -40 00001111AAAABBBBCCCC");
            var t = Next();
            Assert.True(WaitFor(() => rdr.Status() == RunStates.Connected));
            Assert.Contains("GPO 4=0", device.Received);
            Assert.Equal("E20000000000000000000008", t.Epc);
            Assert.Equal(8, t.AntennaPort);
            // The fed data has 20 hex digits, but only the first 16, which is four 16-bit words,
            // are expected under the Reserved key.
            Assert.Equal("00001111AAAABBBB", t.stringSource["Reserved"]);
        }

        [Fact]
        public void C8_OneSecondPulseIsTwoHalfSecondCycles()
        {
            var rdr = Run("ClouCL7206C8", x => true, 0, "TcpPort", device.Port, "AntennaPower1", 30);
            Assert.True(WaitFor(() => rdr.Status() == RunStates.Connected));
            rdr.GetType().GetMethod("PulseGpo", new[] { typeof(int), typeof(TimeSpan) }).Invoke(rdr, new object[] { 1, TimeSpan.FromSeconds(1) });
            // The reset at connect, then the low of each of the first two cycles.
            Assert.True(WaitFor(() => device.Received.Count(c => c == "GPO 1=0") == 3));
            // After this extra wait there must be two highs, not three, which shows the 1 s pulse
            // stopped after 1 s / 0.5 s = 2 cycles.
            Thread.Sleep(700);
            Assert.Equal(2, device.Received.Count(c => c == "GPO 1=1"));
        }

        [Theory]
        [InlineData("ClouCL7206C2")]
        [InlineData("ClouCL7206C8")]
        public void RefusedLicenceStartsNoInventory(string plugin)
        {
            // The predicate accepts only the plugin's own name, so the device's licence check
            // fails. The MAC is still asked for, but no inventory or power command may follow.
            var rdr = Run(plugin, x => x == plugin, 0, "TcpPort", device.Port, "AntennaPower1", 30);
            Assert.True(WaitFor(() => rdr.GetLogs().Any(l => l.Contains("not licensed reader"))));
            Assert.Contains("MAC", device.Received);
            Assert.DoesNotContain(device.Received, c => c.StartsWith("INV") || c.StartsWith("POWER"));
            Assert.NotEqual(RunStates.Connected, rdr.Status());
        }
    }
}
