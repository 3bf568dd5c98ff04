// The Impinj readers as the service runs them: ReaderProcessor and EventsFlowProcessor built with
// the test's own licence predicate, the reader's output linked to a sink block, the plugin loaded
// from its DLL with its embedded SDK, and the stand-in device on a free port.
using System;
using System.Collections.Concurrent;
using System.Linq;
using DeviceStandIn;
using ExportPluginsTypes;
using Xunit;
using static ReaderTests.Shared.ReaderHarness;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Impinj.Tests
{
    /// <summary>
    /// Run gets no port setting here. StartDevice publishes the port in the process-wide
    /// IMPINJ_DEVICE_PORT variable, so tests must not overlap, which the assembly attribute above
    /// ensures.
    /// </summary>
    public class ImpinjReaderTests : IDisposable
    {
        readonly TagFeed feed = new TagFeed();
        readonly ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
        ImpinjDevice device;

        void StartDevice(string model, int antennas)
        {
            // Lines the device prints are queued in printed, so tests can check that no "settings
            // applied" line appeared.
            device = new ImpinjDevice(0, "SN" + antennas, model, antennas, feed) { Print = printed.Enqueue };
            device.Start();
            Environment.SetEnvironmentVariable("IMPINJ_DEVICE_PORT", device.Port.ToString());
        }

        public void Dispose()
        {
            Stop();
            if (device != null) device.Stop();
        }

        [Fact]
        public void R220_FedTagsReachTheirAntennasOutputWithTidAndRssi()
        {
            StartDevice("Speedway R220", 2);
            // A tag without a TID in the same batch is dropped; the others still arrive.
            feed.Add("E20000000000000000000009 - 2 -70");
            feed.Add("E20000000000000000000001 E2801100000000000000AAAA 1 -50");
            feed.Add("E20000000000000000000002 E2801100000000000000BBBB 2 -61.5");
            var reader = Run("impinj220", x => true, 1, "AutoStopDuration", 200,
                "AntennaPower1", "30", "AntennaPower2", "30", "UseFastID", "True");

            // Next must give the antenna-2 tag with its TID and RSSI, and Got must then be empty,
            // so the antenna-1 tag is not expected at this output.
            var t = Next();
            Assert.Equal("E20000000000000000000002", t.Epc);
            Assert.Equal("E2801100000000000000BBBB", t.Tid);
            Assert.Equal(2, t.AntennaPort);
            Assert.Equal("Antenna 2", reader.AntName(t.AntennaPort));
            Assert.Equal(-61.5, t.Rssi);
            Assert.Equal(RunStates.Connected, reader.Status());
            Assert.Empty(Got);
        }

        [Fact]
        public void R420_ReservedReadReachesTheOutputWithRssi()
        {
            StartDevice("Speedway R420", 4);
            feed.Add("E20000000000000000000003 - 3 -55.5 0011223344556677");
            Run("impinj420", x => true, 2, "AutoStopDuration", 200, "AntennaPower3", "25.5", "ReadReserved", "True");

            var t = Next();
            Assert.Equal("E20000000000000000000003", t.Epc);
            // Of the 16 hex digits fed, only the first 8, which is two 16-bit words, are expected
            // under the Reserved key.
            Assert.Equal("00112233", t.stringSource["Reserved"]);
            Assert.Equal(3, t.AntennaPort);
            Assert.Equal(-55.5, t.Rssi);
        }

        [Fact]
        public void R220_OtherModelIsDroppedBeforeSettings()
        {
            // An R420 device is given to the 220 plugin. The model check must end the run in
            // LinkError before any settings reach the device.
            StartDevice("Speedway R420", 2);
            var reader = Run("impinj220", x => true, 0, "AutoStopDuration", 200);

            Assert.True(WaitFor(() => reader.GetLogs().Any(l => l.EndsWith("] error in reader model"))), "model not refused");
            Assert.True(WaitFor(() => reader.Status() == RunStates.LinkError), "not LinkError: " + reader.Status());
            Assert.DoesNotContain(printed, p => p.StartsWith("settings applied"));
        }

        [Fact]
        public void RefusedSerialGetsNoSettings()
        {
            StartDevice("Speedway R420", 4);
            // The predicate accepts only the plugin and Sink names, so the device's licence check
            // fails. The run must log the refusal, reach Failed and apply no settings.
            var reader = Run("impinj420", x => x == "impinj420" || x == "Sink", 0, "AutoStopDuration", 200);

            Assert.True(WaitFor(() => reader.GetLogs().Any(l => l.EndsWith("] not licensed reader 1"))), "serial not refused");
            Assert.True(WaitFor(() => reader.Status() == RunStates.Failed), "not Failed: " + reader.Status());
            Assert.DoesNotContain(printed, p => p.StartsWith("settings applied"));
        }
    }
}
