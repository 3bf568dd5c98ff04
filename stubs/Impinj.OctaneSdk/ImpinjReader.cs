// Stand-in for the Impinj Octane SDK's ImpinjReader: only the members that ReaderImpinj220 and
// ReaderImpinj420 call, written from their calls. It talks a plain line protocol of its own over
// TCP to the stand-in device (stubs/DeviceStandIn, "impinj"), on port 5084 or the port in the
// environment variable IMPINJ_DEVICE_PORT. Commands (FEATURES, APPLY, GPO, STOP) get one reply
// line (FEATURES ..., OK or ERR text); the device also sends STARTED, KEEPALIVE, TAGS and OP lines
// at any time, which become the reader's events.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Impinj.OctaneSdk
{
    public class ImpinjReader
    {
        public delegate void TagsReportedHandler(ImpinjReader reader, TagReport report);
        public delegate void TagOpCompleteHandler(ImpinjReader reader, TagOpReport report);
        public delegate void ReaderStartedHandler(ImpinjReader reader, ReaderStartedEvent e);
        public delegate void ReaderHandler(ImpinjReader reader);

        public event TagsReportedHandler TagsReported;
        public event TagOpCompleteHandler TagOpComplete;
        public event ReaderStartedHandler ReaderStarted;
        public event ReaderHandler KeepaliveReceived;
        public event ReaderHandler ConnectionLost;

        public int ConnectTimeout = 5000;

        TcpClient client;
        StreamWriter writer;
        BlockingCollection<string> replies;
        readonly object sendLock = new object();
        volatile bool connected, closing;
        FeatureSet features;

        public bool IsConnected { get { return connected; } }

        public void Connect(string address)
        {
            var env = Environment.GetEnvironmentVariable("IMPINJ_DEVICE_PORT");
            int port = string.IsNullOrEmpty(env) ? 5084 : int.Parse(env);
            client = new TcpClient();
            var ar = client.BeginConnect(address, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout))
            {
                client.Close();
                throw new TimeoutException("Connect to " + address + ":" + port + " timed out");
            }
            client.EndConnect(ar);
            var stream = client.GetStream();
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            replies = new BlockingCollection<string>();
            closing = false;
            connected = true;
            var rd = new StreamReader(stream, Encoding.UTF8);
            new Thread(() => ReadLoop(rd)) { IsBackground = true, Name = "ImpinjReader " + address }.Start();
        }

        public void Disconnect()
        {
            closing = true;
            connected = false;
            if (client != null) client.Close();
        }

        public void Stop() { Send("STOP"); }

        public FeatureSet QueryFeatureSet()
        {
            // FEATURES <serial> <antenna count> <model, may hold spaces>
            var f = Send("FEATURES").Split(new[] { ' ' }, 4);
            features = new FeatureSet { SerialNumber = f[1], AntennaCount = int.Parse(f[2]), ModelName = f[3] };
            return features;
        }

        /// <summary>Settings with one enabled antenna per port of the reader.</summary>
        public Settings QueryDefaultSettings()
        {
            var s = new Settings();
            int count = (features ?? QueryFeatureSet()).AntennaCount;
            for (int i = 1; i <= count; i++)
                s.Antennas.list.Add(new AntennaConfig { PortNumber = (ushort)i });
            return s;
        }

        /// <summary>The device takes the settings and starts its inventory as AutoStart says.</summary>
        public void ApplySettings(Settings settings) { Send("APPLY " + settings.ToLine()); }

        public void SetGpo(ushort port, bool level) { Send("GPO " + port + " " + (level ? 1 : 0)); }

        string Send(string command)
        {
            lock (sendLock)
            {
                if (!connected) throw new InvalidOperationException("Reader is not connected");
                try { writer.WriteLine(command); }
                catch (Exception e) { throw new IOException("Send failed: " + e.Message, e); }
                string reply;
                if (!replies.TryTake(out reply, ConnectTimeout))
                    throw new TimeoutException("No reply to " + command.Split(' ')[0]);
                if (reply.StartsWith("ERR")) throw new InvalidOperationException(reply);
                return reply;
            }
        }

        void ReadLoop(StreamReader rd)
        {
            try
            {
                string line;
                while ((line = rd.ReadLine()) != null)
                    Dispatch(line);
            }
            catch (Exception) { }
            connected = false;
            if (!closing && ConnectionLost != null) ConnectionLost(this);
        }

        void Dispatch(string line)
        {
            var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (f.Length > 0 ? f[0] : "")
            {
                case "STARTED":
                    if (ReaderStarted != null) ReaderStarted(this, new ReaderStartedEvent());
                    break;
                case "KEEPALIVE":
                    if (KeepaliveReceived != null) KeepaliveReceived(this);
                    break;
                case "TAGS":
                    var report = new TagReport();
                    report.Tags.AddRange(f.Skip(1).Select(Tag.Parse));
                    if (TagsReported != null) TagsReported(this, report);
                    break;
                case "OP":
                    // OP <tag> <read data>: the result of the read op on one tag.
                    var ops = new TagOpReport();
                    ops.Results.Add(new TagReadOpResult { Tag = Tag.Parse(f[1]), Result = ReadResultStatus.Success, Data = TagData.FromHexString(f[2]) });
                    if (TagOpComplete != null) TagOpComplete(this, ops);
                    break;
                default:
                    replies.Add(line);
                    break;
            }
        }
    }
}
