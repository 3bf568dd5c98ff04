// Stand-in for the Impinj Octane SDK's settings, tag and report types: only the members that
// ReaderImpinj220 and ReaderImpinj420 use, written from their calls. Enums hold only the values
// those readers name (their settings keep enums by name).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Impinj.OctaneSdk
{
    public enum ReaderMode { AutoSetDenseReader }
    public enum AutoStartMode { Immediate, Periodic, GpiTrigger }
    public enum AutoStopMode { Duration }
    public enum ReportMode { Individual, BatchAfterStop }
    public enum SearchMode { DualTarget }
    public enum GpoMode { Normal, Pulsed }
    /// <summary>
    /// The SDK's MemoryBank also has Epc, Tid and User, but this stub defines only Reserved, so a
    /// read of any other bank does not compile against it.
    /// </summary>
    public enum MemoryBank { Reserved }
    public enum ReadResultStatus { Success }

    /// <summary>Tag memory as hex text, upper case.</summary>
    public class TagData
    {
        string hex;

        public static TagData FromHexString(string hex)
        {
            if (hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
                throw new FormatException("not a hex string: " + hex);
            return new TagData { hex = hex.ToUpperInvariant() };
        }

        public string ToHexString() { return hex; }
    }

    public class FeatureSet
    {
        public string SerialNumber;
        public string ModelName;
        public int AntennaCount;
    }

    public class ReportConfig
    {
        public bool IncludeAntennaPortNumber;
        public bool IncludeSeenCount;
        public bool IncludeFastId;
        public bool IncludePeakRssi;
        public ReportMode Mode = ReportMode.Individual;
        public List<TagReadOp> OptimizedReadOps = new List<TagReadOp>();
    }

    public class GpoConfig
    {
        public GpoMode Mode = GpoMode.Normal;
        public uint GpoPulseDurationMsec;
    }

    /// <summary>The output ports' settings, made on first use of a port number.</summary>
    public class GpoConfigGroup
    {
        internal SortedDictionary<ushort, GpoConfig> ports = new SortedDictionary<ushort, GpoConfig>();

        public GpoConfig GetGpo(ushort port)
        {
            GpoConfig g;
            if (!ports.TryGetValue(port, out g))
                ports[port] = g = new GpoConfig();
            return g;
        }
    }

    public class AutoStartConfig
    {
        public AutoStartMode Mode = AutoStartMode.Immediate;
        public uint PeriodInMs;
        public ushort GpiPortNumber;
        public bool GpiLevel;
    }

    public class AutoStopConfig
    {
        public AutoStopMode Mode = AutoStopMode.Duration;
        public uint DurationInMs;
    }

    public class KeepaliveConfig
    {
        public bool Enabled;
        public bool EnableLinkMonitorMode;
        public ushort LinkDownThreshold;
        public uint PeriodInMs;
    }

    public class AntennaConfig
    {
        public ushort PortNumber;
        public bool IsEnabled = true;
        public double TxPowerInDbm;
        public bool MaxRxSensitivity = true;
        public double RxSensitivityInDbm;
    }

    /// <summary>One AntennaConfig per antenna port of the reader.</summary>
    public class AntennaConfigGroup : IEnumerable<AntennaConfig>
    {
        internal List<AntennaConfig> list = new List<AntennaConfig>();
        public IEnumerator<AntennaConfig> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Settings
    {
        public ReaderMode ReaderMode;
        public SearchMode SearchMode;
        public ushort Session;
        public List<double> TxFrequenciesInMhz = new List<double>();
        public ReportConfig Report = new ReportConfig();
        public GpoConfigGroup Gpos = new GpoConfigGroup();
        public AutoStartConfig AutoStart = new AutoStartConfig();
        public AutoStopConfig AutoStop = new AutoStopConfig();
        public KeepaliveConfig Keepalives = new KeepaliveConfig();
        public AntennaConfigGroup Antennas = new AntennaConfigGroup();

        /// <summary>The settings as the device's APPLY line: space-separated key=value pairs.</summary>
        internal string ToLine()
        {
            var inv = CultureInfo.InvariantCulture;
            var p = new List<string> {
                "mode=" + ReaderMode, "search=" + SearchMode, "session=" + Session,
                "freq=" + string.Join(",", TxFrequenciesInMhz.Select(f => f.ToString(inv))),
                "antport=" + (Report.IncludeAntennaPortNumber ? 1 : 0), "rssi=" + (Report.IncludePeakRssi ? 1 : 0),
                "fastid=" + (Report.IncludeFastId ? 1 : 0), "report=" + Report.Mode,
                "start=" + AutoStart.Mode, "startperiod=" + AutoStart.PeriodInMs,
                "stop=" + AutoStop.Mode, "stopduration=" + AutoStop.DurationInMs,
                "keepalive=" + (Keepalives.Enabled ? Keepalives.PeriodInMs : 0)
            };
            foreach (var a in Antennas)
                p.Add("ant" + a.PortNumber + "=" + (a.IsEnabled ? a.TxPowerInDbm.ToString(inv) : "off")
                    + "," + (a.MaxRxSensitivity ? "max" : a.RxSensitivityInDbm.ToString(inv)));
            foreach (var g in Gpos.ports)
                p.Add("gpo" + g.Key + "=" + g.Value.Mode + "," + g.Value.GpoPulseDurationMsec);
            foreach (var op in Report.OptimizedReadOps)
                p.Add("read=" + op.MemoryBank + "," + op.WordPointer + "," + op.WordCount + "," + op.AccessPassword.ToHexString());
            return string.Join(" ", p);
        }
    }

    public class Tag
    {
        public TagData Epc;
        public TagData Tid;
        public bool IsFastIdPresent;
        public ushort AntennaPortNumber;
        public double PeakRssiInDbm;

        /// <summary>Parses the device's "EPC,TID,ANTENNA,RSSI" ("-" for a field not reported; no TID leaves Tid null).</summary>
        internal static Tag Parse(string text)
        {
            var f = text.Split(',');
            var t = new Tag { Epc = TagData.FromHexString(f[0]) };
            if (f[1] != "-") { t.Tid = TagData.FromHexString(f[1]); t.IsFastIdPresent = true; }
            if (f[2] != "-") t.AntennaPortNumber = ushort.Parse(f[2], CultureInfo.InvariantCulture);
            if (f[3] != "-") t.PeakRssiInDbm = double.Parse(f[3], CultureInfo.InvariantCulture);
            return t;
        }
    }

    public class TagReport : IEnumerable<Tag>
    {
        public List<Tag> Tags = new List<Tag>();
        public IEnumerator<Tag> GetEnumerator() { return Tags.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class TagReadOp
    {
        public MemoryBank MemoryBank;
        public ushort WordPointer;
        public ushort WordCount;
        public TagData AccessPassword = TagData.FromHexString("00000000");
    }

    public class TagOpResult
    {
        public Tag Tag;
    }

    public class TagReadOpResult : TagOpResult
    {
        public ReadResultStatus Result;
        public TagData Data;
    }

    public class TagOpReport
    {
        public List<TagOpResult> Results = new List<TagOpResult>();
    }

    public class ReaderStartedEvent
    {
    }
}
