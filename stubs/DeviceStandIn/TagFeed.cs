using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>One tag fed to a stand-in device.</summary>
    public class FedTag
    {
        public string Epc;
        public string Tid = "";
        public int Antenna = 1;
        public double Rssi;
        public string Reserved = "";

        /// <summary>Parses "EPC TID ANTENNA RSSI [RESERVED]"; null for a blank or # line.</summary>
        public static FedTag Parse(string line)
        {
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("#"))
                return null;
            var t = new FedTag { Epc = f[0].ToUpperInvariant() };
            if (f.Length > 1 && f[1] != "-") t.Tid = f[1].ToUpperInvariant();
            if (f.Length > 2) t.Antenna = int.Parse(f[2], CultureInfo.InvariantCulture);
            if (f.Length > 3) t.Rssi = double.Parse(f[3], CultureInfo.InvariantCulture);
            if (f.Length > 4 && f[4] != "-") t.Reserved = f[4].ToUpperInvariant();
            return t;
        }

        public static byte[] Hex(string hex)
        {
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return b;
        }
    }

    /// <summary>
    /// The queue of fed tags: a background thread reads them from standard input, or from a file
    /// that it follows for appended lines. A device takes them while its inventory runs.
    /// </summary>
    public class TagFeed
    {
        public readonly BlockingCollection<FedTag> Tags = new BlockingCollection<FedTag>();

        public TagFeed(string file)
        {
            var th = new Thread(() => ReadLines(file)) { IsBackground = true };
            th.Start();
        }

        /// <summary>A feed that only takes tags added with Add.</summary>
        public TagFeed() { }

        public void Add(string line)
        {
            var t = FedTag.Parse(line);
            if (t != null) Tags.Add(t);
        }

        void ReadLines(string file)
        {
            if (file == null)
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    Add(line);
                return;
            }
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var rd = new StreamReader(fs))
            {
                while (true)
                {
                    var line = rd.ReadLine();
                    if (line == null) { Thread.Sleep(100); continue; }
                    Add(line);
                }
            }
        }
    }
}
