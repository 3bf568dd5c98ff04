// Stand-in for the Clou CL7206 reader device, not its firmware: a TCP peer on 127.0.0.1 for the
// RFIDReaderAPI stand-in (stubs/RFIDReaderAPI). It takes one command a line, answers "OK [value]"
// or "ERR reason", prints every command (GPO and power settings among them), answers MAC with the
// MAC it is started with, and while an inventory runs sends each fed tag read by one of the
// inventory's antennas as "TAG EPC TID ANTENNA RSSI DATA" ("-" for none).
// Usage: DeviceStandIn clou <port> [mac=XX-XX-XX-XX-XX-XX] [tags file]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public class ClouDevice
    {
        readonly TcpListener listener;
        readonly string mac;
        readonly TagFeed feed;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object sync = new object();
        /// <summary>The link that runs the inventory, its antenna mask, what it reads and the reserved words.</summary>
        StreamWriter inventory;
        int mask, wordStart, wordCount;
        string what;

        readonly List<string> received = new List<string>();

        /// <summary>A copy of every command received, in order.</summary>
        public List<string> Received { get { lock (sync) return new List<string>(received); } }

        public ClouDevice(int port, string mac, TagFeed feed)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.mac = mac;
            this.feed = feed;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Run(string[] args)
        {
            string mac = "00-11-22-33-44-55", file = null;
            foreach (var a in args.Skip(1))
                if (a.StartsWith("mac=")) mac = a.Substring(4); else file = a;
            var dev = new ClouDevice(int.Parse(args[0], CultureInfo.InvariantCulture), mac, new TagFeed(file));
            dev.Start();
            Console.WriteLine("clou: listening on 127.0.0.1:" + dev.Port + ", MAC " + mac);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(SendTags) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops every link, as a device that is switched off.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (sync)
            {
                foreach (var c in clients) c.Close();
                clients.Clear();
                inventory = null;
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    lock (sync) clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient c)
        {
            var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\n" };
            try
            {
                var r = new StreamReader(c.GetStream());
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    var reply = Answer(line.Trim(), w);
                    lock (w) w.WriteLine(reply);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (sync)
            {
                if (inventory == w) inventory = null;
                clients.Remove(c);
            }
            c.Close();
        }

        string Answer(string line, StreamWriter w)
        {
            Console.WriteLine("clou: " + line);
            var f = line.Split(' ');
            lock (sync)
            {
                received.Add(line);
                switch (f[0])
                {
                    case "MAC":
                        return "OK " + mac;
                    case "STOP":
                        if (inventory == w) inventory = null;
                        return "OK";
                    case "INV":
                        mask = int.Parse(f[1], CultureInfo.InvariantCulture);
                        if (mask == 0) return "ERR no antenna";
                        what = f[2];
                        if (what == "RES")
                        {
                            wordStart = int.Parse(f[3], CultureInfo.InvariantCulture);
                            wordCount = int.Parse(f[4], CultureInfo.InvariantCulture);
                        }
                        inventory = w;
                        Monitor.PulseAll(sync);
                        return "OK";
                    case "GPO":
                    case "POWER":
                    case "PERIOD":
                    case "BASEBAND":
                        return "OK";
                }
            }
            return "ERR unknown command";
        }

        /// <summary>Each fed tag waits for an inventory; one on an antenna it does not read is dropped.</summary>
        void SendTags()
        {
            foreach (var t in feed.Tags.GetConsumingEnumerable())
            {
                lock (sync)
                {
                    while (inventory == null) Monitor.Wait(sync);
                    if ((mask & (1 << (t.Antenna - 1))) == 0)
                    {
                        Console.WriteLine("clou: antenna " + t.Antenna + " is not in the inventory, tag " + t.Epc + " dropped");
                        continue;
                    }
                    var tid = what == "TID" && t.Tid != "" ? t.Tid : "-";
                    var data = what == "RES" ? Words(t.Reserved) : "-";
                    try
                    {
                        lock (inventory)
                            inventory.WriteLine(string.Format(CultureInfo.InvariantCulture, "TAG {0} {1} {2} {3} {4}", t.Epc, tid, t.Antenna, t.Rssi, data));
                    }
                    catch (Exception) { }
                }
            }
        }

        string Words(string hex)
        {
            if (hex.Length <= wordStart * 4) return "-";
            return hex.Substring(wordStart * 4, Math.Min(wordCount * 4, hex.Length - wordStart * 4));
        }
    }
}
