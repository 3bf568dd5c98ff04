// Stand-in for an Impinj Speedway reader (R220, R420), not its firmware: a TCP peer on 127.0.0.1
// that answers the stand-in Octane SDK (stubs/Impinj.OctaneSdk) in that SDK's own line protocol.
// Usage: DeviceStandIn impinj <port> <serial> <model> <antenna count> [tags file]
//   e.g. DeviceStandIn impinj 5084 SN220 "Speedway R220" 2
// It reports its serial, model and antenna count, takes the reader's settings, runs inventory
// cycles as AutoStart/AutoStop say (STARTED at each start), reports the fed tags seen on enabled
// antennas (TAGS, or OP with the read op's words of reserved memory), sends KEEPALIVE every
// keepalive period, and prints the settings and the GPO changes it receives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class ImpinjDevice
    {
        public static void Run(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: DeviceStandIn impinj <port> <serial> <model> <antenna count> [tags file]");
                return;
            }
            var dev = new ImpinjDevice(int.Parse(args[0]), args[1], args[2], int.Parse(args[3]),
                new TagFeed(args.Length > 4 ? args[4] : null));
            dev.Start();
            Console.WriteLine("Impinj stand-in " + args[2] + " " + args[1] + " on 127.0.0.1:" + dev.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        readonly string serial, model;
        readonly int antennas;
        readonly TagFeed feed;
        TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        public int Port;
        /// <summary>Where the device prints what it receives.</summary>
        public Action<string> Print = Console.WriteLine;

        public ImpinjDevice(int port, string serial, string model, int antennas, TagFeed feed)
        {
            Port = port; this.serial = serial; this.model = model; this.antennas = antennas; this.feed = feed;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { return; }
                    lock (clients) clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops every connection, as a reader switched off.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients) foreach (var c in clients) c.Close();
        }

        void Serve(TcpClient c)
        {
            var s = new Session { dev = this, w = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
            Print("client connected");
            try
            {
                var rd = new StreamReader(c.GetStream(), Encoding.UTF8);
                string line;
                // The reply goes out before anything the command starts sends (STARTED after OK).
                while ((line = rd.ReadLine()) != null)
                    lock (s.w) s.Send(s.Command(line));
            }
            catch (Exception) { }
            s.closed = true;
            c.Close();
            lock (clients) clients.Remove(c);
            Print("client gone");
        }

        /// <summary>One connected reader: its settings, inventory and keepalives.</summary>
        class Session
        {
            public ImpinjDevice dev;
            public StreamWriter w;
            public volatile bool closed;
            Dictionary<string, string> set;
            int generation;

            public void Send(string line)
            {
                lock (w)
                    try { w.WriteLine(line); } catch (Exception) { closed = true; }
            }

            string Get(string key, string dflt)
            {
                string v;
                return set != null && set.TryGetValue(key, out v) ? v : dflt;
            }

            int Num(string key) { return (int)double.Parse(Get(key, "0"), CultureInfo.InvariantCulture); }

            public string Command(string line)
            {
                var f = line.Split(' ');
                switch (f[0])
                {
                    case "FEATURES":
                        return "FEATURES " + dev.serial + " " + dev.antennas + " " + dev.model;
                    case "APPLY":
                        dev.Print("settings applied: " + line.Substring(5).Trim());
                        set = f.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                        int gen = Interlocked.Increment(ref generation);
                        new Thread(() => Inventory(gen)) { IsBackground = true }.Start();
                        new Thread(() => Keepalives(gen)) { IsBackground = true }.Start();
                        return "OK";
                    case "STOP":
                        Interlocked.Increment(ref generation);
                        dev.Print("inventory stopped");
                        return "OK";
                    case "GPO":
                        return Gpo(f[1], f[2] == "1");
                }
                return "ERR unknown command " + f[0];
            }

            bool Live(int gen) { return !closed && gen == generation; }

            string Gpo(string port, bool high)
            {
                var mode = Get("gpo" + port, "Normal,0").Split(',');
                dev.Print("GPO " + port + (high ? " high" : " low") + " (" + mode[0] + ")");
                if (high && mode[0] == "Pulsed")
                {
                    int ms = int.Parse(mode[1]);
                    new Thread(() => { Thread.Sleep(ms); dev.Print("GPO " + port + " low (pulse end after " + ms + " ms)"); }) { IsBackground = true }.Start();
                }
                return "OK";
            }

            void Keepalives(int gen)
            {
                int period = Num("keepalive");
                while (period > 0 && Live(gen))
                {
                    Thread.Sleep(period);
                    if (Live(gen)) Send("KEEPALIVE");
                }
            }

            /// <summary>
            /// Inventory cycles: Immediate starts each cycle at once, Periodic after startperiod ms,
            /// GpiTrigger never (the stand-in has no inputs). A cycle lasts stopduration ms.
            /// </summary>
            void Inventory(int gen)
            {
                var start = Get("start", "Immediate");
                if (start == "GpiTrigger") return;
                while (Live(gen))
                {
                    Send("STARTED");
                    var end = DateTime.Now.AddMilliseconds(Math.Max(Num("stopduration"), 50));
                    var batch = new List<string>();
                    while (DateTime.Now < end && Live(gen))
                    {
                        FedTag t;
                        if (!dev.feed.Tags.TryTake(out t, 20)) continue;
                        var ant = Get("ant" + t.Antenna, "off").Split(',')[0];
                        if (t.Antenna < 1 || t.Antenna > dev.antennas || ant == "off") continue;
                        var text = string.Join(",", t.Epc, Get("fastid", "0") == "1" && t.Tid != "" ? t.Tid : "-",
                            Get("antport", "0") == "1" ? t.Antenna.ToString() : "-",
                            Get("rssi", "0") == "1" ? t.Rssi.ToString(CultureInfo.InvariantCulture) : "-");
                        var read = Get("read", null);
                        if (read != null)
                        {
                            // read=<bank>,<word pointer>,<word count>,<password>: words are 4 hex digits;
                            // a tag without that much reserved memory gives no result.
                            var r = read.Split(',');
                            int from = int.Parse(r[1]) * 4, len = int.Parse(r[2]) * 4;
                            if (t.Reserved.Length >= from + len) Send("OP " + text + " " + t.Reserved.Substring(from, len));
                        }
                        else if (Get("report", "Individual") == "Individual")
                            Send("TAGS " + text);
                        else
                            batch.Add(text);
                    }
                    if (batch.Count > 0) Send("TAGS " + string.Join(" ", batch));
                    if (start == "Periodic") Thread.Sleep(Num("startperiod"));
                }
            }
        }
    }
}
