// Stand-in for the Clou RFIDReaderAPI SDK: RFIDReader and its command groups, with only the
// members the Clou readers (ReaderClouCL7206C2, ReaderClouCL7206C8) call. Each connection is a TCP link to the stand-in device
// (stubs/DeviceStandIn, "clou"), which takes one command a line and answers "OK [value]" or
// "ERR reason"; while inventory runs it also sends "TAG EPC TID ANTENNA RSSI DATA" lines ("-" for
// none), which come to the reader through IAsynchronousMessage.OutPutTags.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using RFIDReaderAPI.Interface;
using RFIDReaderAPI.Models;

namespace RFIDReaderAPI
{
    public static class RFIDReader
    {
        static readonly Dictionary<string, Connection> conns = new Dictionary<string, Connection>();

        public static readonly Tag6C _Tag6C = new Tag6C();
        public static readonly RFIDConfig _RFIDConfig = new RFIDConfig();
        public static readonly ReaderConfig _ReaderConfig = new ReaderConfig();

        /// <summary>
        /// Connects to "host:port" (an open connection of that id is closed first). The readers
        /// pass no third argument but null, so it is taken and not used.
        /// </summary>
        public static bool CreateTcpConn(string connID, IAsynchronousMessage msg, string unused = null)
        {
            CloseConn(connID);
            Connection c;
            try
            {
                c = new Connection(connID, msg);
            }
            catch (Exception e)
            {
                msg.WriteLog("connect fail " + connID + ": " + e.GetBaseException().Message);
                return false;
            }
            lock (conns) conns[connID] = c;
            c.StartReading();
            msg.WriteLog("connect success " + connID);
            return true;
        }

        /// <summary>True while a connection of that id is open; false, not an error, when none is.</summary>
        public static bool CheckConnect(string connID)
        {
            lock (conns) return conns.ContainsKey(connID);
        }

        public static void CloseConn(string connID)
        {
            Connection c;
            lock (conns)
            {
                if (!conns.TryGetValue(connID, out c)) return;
                conns.Remove(connID);
            }
            c.Close();
            c.Msg.PortClosing(connID);
            c.Msg.WriteLog("disconnect " + connID);
        }

        /// <summary>The device closed the link: the connection is dropped unless it was already replaced.</summary>
        internal static void Lost(Connection c)
        {
            lock (conns)
            {
                Connection now;
                if (!conns.TryGetValue(c.Id, out now) || now != c) return;
                conns.Remove(c.Id);
            }
            c.Msg.PortClosing(c.Id);
            c.Msg.WriteLog("disconnect " + c.Id + " (lost)");
        }

        /// <summary>Sends one command; the device's reply, or null without a connection or reply.</summary>
        internal static string Send(string connID, string command)
        {
            Connection c;
            lock (conns)
                if (!conns.TryGetValue(connID, out c)) return null;
            return c.Send(command);
        }

        internal static int Result(string reply)
        {
            return (int)(reply != null && reply.StartsWith("OK") ? eHandleResult.eSucceed : eHandleResult.eFail);
        }
    }

    internal class Connection
    {
        public readonly string Id;
        public readonly IAsynchronousMessage Msg;
        readonly TcpClient client;
        readonly StreamReader reader;
        readonly StreamWriter writer;
        readonly BlockingCollection<string> replies = new BlockingCollection<string>();
        readonly object sendlock = new object();

        public Connection(string id, IAsynchronousMessage msg)
        {
            Id = id;
            Msg = msg;
            int i = id.LastIndexOf(':');
            client = new TcpClient();
            if (!client.ConnectAsync(id.Substring(0, i), int.Parse(id.Substring(i + 1), CultureInfo.InvariantCulture)).Wait(3000))
            {
                client.Close();
                throw new TimeoutException("no answer");
            }
            var stream = client.GetStream();
            reader = new StreamReader(stream);
            writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }

        public void StartReading()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "RFIDReaderAPI " + Id }.Start();
        }

        void ReadLoop()
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!line.StartsWith("TAG "))
                    {
                        replies.Add(line);
                        continue;
                    }
                    try { Msg.OutPutTags(ParseTag(line)); }
                    catch (Exception e) { Msg.WriteDebugMsg("OutPutTags: " + e.Message); }
                }
            }
            catch (Exception) { }
            RFIDReader.Lost(this);
        }

        static Tag_Model ParseTag(string line)
        {
            var f = line.Split(' ');
            var t = new Tag_Model
            {
                EPC = f[1],
                TID = f[2] == "-" ? "" : f[2],
                RSSI = double.Parse(f[4], CultureInfo.InvariantCulture),
                TagetData = f[5] == "-" ? "" : f[5],
                TotalCount = 1
            };
            typeof(Tag_Model).GetField("ANT" + f[3] + "_COUNT").SetValue(t, 1);
            return t;
        }

        public string Send(string command)
        {
            lock (sendlock)
            {
                string stale, reply;
                while (replies.TryTake(out stale)) { }
                try { writer.WriteLine(command); }
                catch (Exception) { return null; }
                return replies.TryTake(out reply, 3000) ? reply : null;
            }
        }

        public void Close()
        {
            client.Close();
        }
    }

    public class Tag6C
    {
        public int Stop(string connID)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "STOP"));
        }

        public int GetEPC(string connID, eAntennaNo antNum, eReadType readType, eMatchCode matchCode, string matchData, int matchStart, string accessPwd)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "INV " + (int)antNum + " EPC"));
        }

        public int GetEPC_TID(string connID, eAntennaNo antNum, eReadType readType, int tidLen, eMatchCode matchCode, string matchData, int matchStart, string accessPwd)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "INV " + (int)antNum + " TID"));
        }

        /// <summary>Reads wordCount words of the reserved bank from wordStart along with the EPC.</summary>
        public int GetEPC_ReservedData(string connID, eAntennaNo antNum, eReadType readType, int wordStart, int wordCount, eMatchCode matchCode, string matchData, int matchStart, string accessPwd)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "INV " + (int)antNum + " RES " + wordStart + " " + wordCount));
        }
    }

    public class RFIDConfig
    {
        public int SetTagUpdateParam(string connID, int repeatTime, int rssiThreshold)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "PERIOD " + repeatTime + " " + rssiThreshold));
        }

        /// <summary>Power in dBm by antenna number (1-based).</summary>
        public int SetANTPowerParam(string connID, Dictionary<int, int> powers)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "POWER" + string.Concat(powers.Select(p => " " + p.Key + "=" + p.Value))));
        }

        public int SetEPCBaseBandParam(string connID, int baseSpeed, int qValue, int session, int searchType)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "BASEBAND " + baseSpeed + " " + qValue + " " + session + " " + searchType));
        }
    }

    public class ReaderConfig
    {
        public int SetReaderGPOState(string connID, Dictionary<eGPO, eGPOState> states)
        {
            return RFIDReader.Result(RFIDReader.Send(connID, "GPO" + string.Concat(states.Select(p => " " + (int)p.Key + "=" + (int)p.Value))));
        }

        /// <summary>The device's MAC text, or null when it does not answer.</summary>
        public string GetReaderMacParam(string connID)
        {
            var reply = RFIDReader.Send(connID, "MAC");
            return RFIDReader.Result(reply) == 0 ? reply.Substring(2).Trim() : null;
        }
    }
}
