// Stand-in for the ObbeRen UHF reader module (ReaderObbeRen): not its firmware, only a plain
// TCP peer on 127.0.0.1 that answers the frames RfidReader sends while it connects, sets up and
// pulses the relay, and sends one tag report (0x83) per fed tag while inventory runs.
// Frame: C8 8C | length (2 bytes, big-endian, whole frame) | command | payload | XOR of length,
// command and payload | 0D 0A; an answer carries the request code plus one.
// Usage: DeviceStandIn obberen <port> [tags file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public class ObbeRenDevice
    {
        public static void Run(string[] args)
        {
            var dev = new ObbeRenDevice(int.Parse(args[0]), new TagFeed(args.Length > 1 ? args[1] : null), Console.Out);
            dev.Start();
            Console.WriteLine("ObbeRen stand-in listening on 127.0.0.1:" + dev.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        readonly TagFeed feed;
        readonly TextWriter output;
        readonly TcpListener listener;
        readonly object sendLock = new object();
        readonly Dictionary<string, string> reserved = new Dictionary<string, string>();
        volatile bool stopped;
        volatile bool inventory;
        Socket client;

        // Module settings as the reader last set them.
        byte rfLink;
        byte[] multiMode = new byte[3];
        bool fastId;
        byte antennaMask = 0x01;
        readonly int[] powers = { 3000, 3000, 3000, 3000, 3000, 3000, 3000, 3000 };

        public ObbeRenDevice(int port, TagFeed feed, TextWriter output)
        {
            this.feed = feed;
            this.output = TextWriter.Synchronized(output);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(ReportTags) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops the connection, as a switched-off module would.</summary>
        public void Stop()
        {
            stopped = true;
            inventory = false;
            listener.Stop();
            client?.Close();
        }

        void Print(string text)
        {
            output.WriteLine("obberen: " + text);
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch { return; }
                client?.Close();
                client = s;
                inventory = false;
                Print("connected");
                new Thread(() => Serve(s)) { IsBackground = true }.Start();
            }
        }

        void Serve(Socket s)
        {
            try
            {
                while (true)
                {
                    var head = ReadExactly(s, 4);
                    if (head[0] != 0xC8 || head[1] != 0x8C)
                    {
                        Print("bad head, connection dropped");
                        break;
                    }
                    var frame = new byte[(head[2] << 8) + head[3]];
                    head.CopyTo(frame, 0);
                    ReadExactly(s, frame.Length - 4).CopyTo(frame, 4);
                    byte sum = 0;
                    for (int i = 2; i < frame.Length - 3; i++)
                        sum ^= frame[i];
                    if (sum != frame[frame.Length - 3] || frame[frame.Length - 2] != 0x0D || frame[frame.Length - 1] != 0x0A)
                    {
                        Print("bad checksum or tail, frame ignored");
                        continue;
                    }
                    var payload = new byte[frame.Length - 8];
                    Array.Copy(frame, 5, payload, 0, payload.Length);
                    Handle(s, frame[4], payload);
                }
            }
            catch (Exception) { }
            s.Close();
            if (client == s)
                inventory = false;
            Print("disconnected");
        }

        static byte[] ReadExactly(Socket s, int count)
        {
            var b = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = s.Receive(b, got, count - got, SocketFlags.None);
                if (n == 0)
                    throw new EndOfStreamException();
                got += n;
            }
            return b;
        }

        void Handle(Socket s, byte cmd, byte[] p)
        {
            byte[] ok = { 0x01 };
            switch (cmd)
            {
                case 0x04: Send(s, cmd, new byte[] { 0x0B, 0xBE, 0x12, 0x34 }); break;
                case 0x10:
                    powers[p[0] - 1] = (p[1] << 8) + p[2];
                    Print("power antenna " + p[0] + " = " + powers[p[0] - 1] / 100.0 + " dBm");
                    Send(s, cmd, ok);
                    break;
                case 0x12:
                    var pw = new byte[1 + 5 * 8];
                    pw[0] = 8;
                    for (int i = 0; i < 8; i++)
                    {
                        pw[1 + i * 5] = (byte)(i + 1);
                        pw[2 + i * 5] = pw[4 + i * 5] = (byte)(powers[i] >> 8);
                        pw[3 + i * 5] = pw[5 + i * 5] = (byte)powers[i];
                    }
                    Send(s, cmd, pw);
                    break;
                case 0x28:
                    antennaMask = p[1];
                    Print("antenna mask = 0x" + antennaMask.ToString("X2"));
                    Send(s, cmd, ok);
                    break;
                case 0x2A: Send(s, cmd, new[] { antennaMask }); break;
                case 0x52:
                    rfLink = p[1];
                    Print("rf link = " + rfLink);
                    Send(s, cmd, ok);
                    break;
                case 0x54: Send(s, cmd, new byte[] { 0x01, rfLink }); break;
                case 0x5C:
                    fastId = p[0] == 0x01;
                    Print("fastid = " + fastId);
                    Send(s, cmd, ok);
                    break;
                case 0x5E: Send(s, cmd, new byte[] { 0x01, (byte)(fastId ? 1 : 0) }); break;
                case 0x70:
                    Array.Copy(p, 1, multiMode, 0, 3);
                    Print("multi read mode = " + multiMode[0] + ", user words " + multiMode[1] + "+" + multiMode[2]);
                    Send(s, cmd, ok);
                    break;
                case 0x72: Send(s, cmd, new byte[] { 0x01, multiMode[0], multiMode[1], multiMode[2] }); break;
                case 0x82:
                    inventory = true;
                    Print("inventory started");
                    break;
                case 0x84: Send(s, cmd, ReadReserved(p)); break;
                case 0x8C:
                    if (inventory)
                        Print("inventory stopped");
                    inventory = false;
                    Send(s, cmd, ok);
                    break;
                case 0xA1:
                    Print("relay " + (p[0] == 0x01 ? "on" : "off"));
                    Send(s, cmd, ok);
                    break;
                default:
                    Print("unknown command 0x" + cmd.ToString("X2"));
                    break;
            }
        }

        /// <summary>Answers a reserved-bank read with the RESERVED value fed with that EPC.</summary>
        byte[] ReadReserved(byte[] p)
        {
            var epc = BitConverter.ToString(p, 9, p[8]).Replace("-", "");
            string data;
            lock (reserved)
                reserved.TryGetValue(epc, out data);
            if (string.IsNullOrEmpty(data))
                return new byte[] { 0x01 };
            var hex = FedTag.Hex(data);
            var answer = new byte[1 + hex.Length];
            hex.CopyTo(answer, 1);
            return answer;
        }

        void ReportTags()
        {
            while (!stopped)
            {
                if (!inventory)
                {
                    Thread.Sleep(50);
                    continue;
                }
                FedTag t;
                if (!feed.Tags.TryTake(out t, 100))
                    continue;
                lock (reserved)
                    reserved[t.Epc] = t.Reserved;
                var epc = FedTag.Hex(t.Epc);
                var tid = FedTag.Hex(t.Tid);
                var rssi = (int)Math.Round(t.Rssi * 10);
                var p = new byte[5 + epc.Length + tid.Length];
                p[0] = (byte)t.Antenna;
                p[1] = (byte)(rssi >> 8);
                p[2] = (byte)rssi;
                p[3] = (byte)epc.Length;
                epc.CopyTo(p, 4);
                p[4 + epc.Length] = (byte)tid.Length;
                tid.CopyTo(p, 5 + epc.Length);
                var s = client;
                if (s != null)
                    Send(s, 0x82, p);
            }
        }

        /// <summary>Sends the answer to request cmd (code cmd + 1) in one write.</summary>
        void Send(Socket s, byte cmd, byte[] payload)
        {
            var frame = new byte[payload.Length + 8];
            frame[0] = 0xC8;
            frame[1] = 0x8C;
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)frame.Length;
            frame[4] = (byte)(cmd + 1);
            payload.CopyTo(frame, 5);
            byte sum = 0;
            for (int i = 2; i < frame.Length - 3; i++)
                sum ^= frame[i];
            frame[frame.Length - 3] = sum;
            frame[frame.Length - 2] = 0x0D;
            frame[frame.Length - 1] = 0x0A;
            try
            {
                lock (sendLock)
                    s.Send(frame);
            }
            catch (Exception) { }
        }
    }
}
