/*
 * Tests the ObbeRen frame layer byte by byte. Packet.CreateFrame builds request frames, and
 * Packet.ParseAnswer checks an answer's head, length, checksum, tail and answer code before
 * decoding the payload into the requested type, returning an ErrorCode with the value. Answers are
 * built with CreateFrame itself, so building and parsing are checked against each other. One test
 * runs RfidReader over a loopback socket against a hand-driven device.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObbeRen.api;
using ObbeRen.sdk;
using Xunit;

namespace ObbeRen.Tests
{
    public class PacketTests
    {
        struct Raw : IFrameData
        {
            public byte[] Bytes;
            public byte[] ToFrameBytes() => Bytes;
        }

        /// <summary>An answer frame to request cmd, built with the frame layer itself.</summary>
        static byte[] Answer(Command cmd, params byte[] payload)
        {
            // An answer's command code is the request's code plus one, so Relay_Setup (0xA1) is
            // answered as 0xA2.
            return Packet.CreateFrame((Command)((byte)cmd + 1), new Raw { Bytes = payload });
        }

        [Fact]
        public void RequestFrameHasHeadLengthCommandPayloadChecksumAndTail()
        {
            // A frame is head C8 8C, a two-byte total length, the command, the payload, a checksum
            // and the tail 0D 0A. The length here is 9: 2 head + 2 length + command + 1 payload +
            // checksum + 2 tail. The checksum is the XOR of length, command and payload:
            // 00^09^A1^01 = A9, and 00^08^8C = 84 for the frame with no payload.
            Assert.Equal(new byte[] { 0xC8, 0x8C, 0x00, 0x09, 0xA1, 0x01, 0xA9, 0x0D, 0x0A },
                Packet.CreateFrame(Command.Relay_Setup, new RelayParams(true)));
            Assert.Equal(new byte[] { 0xC8, 0x8C, 0x00, 0x08, 0x8C, 0x84, 0x0D, 0x0A },
                Packet.CreateFrame(Command.Stop_Continuous_Tag_Searching, null));
        }

        [Fact]
        public void AnswersParseIntoTheReturnedValue()
        {
            // The tag payload is the antenna, then a signed big-endian RSSI in tenths (FD6F =
            // -657, giving -65.7), then the EPC length and bytes, then the TID length and bytes.
            var tag = Packet.ParseAnswer<SingleTag>(Command.Continuous_Tag_Search,
                Answer(Command.Continuous_Tag_Search, 0x03, 0xFD, 0x6F, 0x02, 0xAB, 0xCD, 0x02, 0xE2, 0x80));
            Assert.Equal(ErrorCode.Ok, tag.Item1);
            Assert.Equal(3, tag.Item2.AntNo);
            Assert.Equal(-65.7, tag.Item2.Rssi, 3);
            Assert.Equal("ABCD", tag.Item2.Epc);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, tag.Item2.EpcBytes);
            Assert.True(tag.Item2.HasTid);
            Assert.Equal("E280", tag.Item2.Tid);
            var noTid = Packet.ParseAnswer<SingleTag>(Command.Continuous_Tag_Search,
                Answer(Command.Continuous_Tag_Search, 0x01, 0x00, 0x0A, 0x01, 0x30, 0x00)).Item2;
            // A TID length byte of 0 leaves HasTid false, and RSSI 000A = 10 gives 1.0.
            Assert.False(noTid.HasTid);
            Assert.Equal(1.0, noTid.Rssi, 3);

            var link = Packet.ParseAnswer<RfLinkCfg>(Command.Get_Recommended_Rf_Link_Combination_Settings,
                Answer(Command.Get_Recommended_Rf_Link_Combination_Settings, 0x01, 0x02)).Item2;
            Assert.True(link.Ok);
            Assert.Equal(RfLink.PR_ASK_Miller4_300KHz, link.RfLink);

            var mode = Packet.ParseAnswer<EpcTidUserRead>(Command.Get_And_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time,
                Answer(Command.Get_And_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time, 0x01, 0x01, 0x00, 0x00)).Item2;
            Assert.True(mode.Ok);
            Assert.Equal(MultiReadMode.EpcTid, mode.Mode);

            // Here a leading 0x00 gives Ok false, while in the Reading_Data answer below 0x00
            // gives Ok true and 0x01 gives Ok false.
            var fast = Packet.ParseAnswer<FastId>(Command.Get_Fastid_Function_Status,
                Answer(Command.Get_Fastid_Function_Status, 0x00, 0x01)).Item2;
            Assert.False(fast.Ok);
            Assert.True(fast.Enabled);

            // 0x85 sets bits 0, 2 and 7, so antennas 1, 3 and 8 are enabled.
            var ants = Packet.ParseAnswer<AntennasSetup>(Command.Get_Current_Device_Antenna_Settings,
                Answer(Command.Get_Current_Device_Antenna_Settings, 0x85)).Item2;
            Assert.Equal(new byte[] { 1, 3, 8 }, ants.EnabledAntennas);

            var read = Packet.ParseAnswer<ReadTagDataResult>(Command.Reading_Data,
                Answer(Command.Reading_Data, 0x00, 0x12, 0x34)).Item2;
            Assert.True(read.Ok);
            Assert.Equal("1234", read.Data);
            Assert.False(Packet.ParseAnswer<ReadTagDataResult>(Command.Reading_Data, Answer(Command.Reading_Data, 0x01)).Item2.Ok);

            // Powers are two-byte values in hundredths of a dBm: 0x0BB8 = 3000 gives 30.0 and
            // 0x07D0 = 2000 gives 20.0.
            var pwr = Packet.ParseAnswer<TransmitPower>(Command.Get_Current_Device_Transmit_Power,
                Answer(Command.Get_Current_Device_Transmit_Power, 0x01, 0x02, 0x0B, 0xB8, 0x07, 0xD0)).Item2;
            Assert.Equal(30.0, pwr.Powers[0].ReadPowerDbm, 3);
            Assert.Equal(20.0, pwr.Powers[0].WritePowerDbm, 3);
        }

        [Fact]
        public async Task ReaderTakesASlowAnswerSplitOverTwoSegments()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var reader = new RfidReader("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, TimeSpan.FromSeconds(2), false, "");
            reader.Connect();
            using (var device = listener.AcceptSocket())
            {
                var id = Task.Run(() => reader.GetDeviceID());
                device.Receive(new byte[64]);
                var answer = Answer(Command.Get_Module_Id, 0x0B, 0xBE, 0x12, 0x34);
                // Later than the 200 ms default wait, well within the 2 s timeout.
                Thread.Sleep(500);
                // The answer arrives as 3 bytes and then the rest 100 ms later, so the reader must
                // join the two segments into one frame.
                device.Send(answer, 3, SocketFlags.None);
                Thread.Sleep(100);
                device.Send(answer, 3, answer.Length - 3, SocketFlags.None);
                Assert.Equal("0B-BE-12-34", await id);
            }
            reader.Disconnect();
            listener.Stop();
        }

        [Theory]
        [InlineData(0, 0x00, "ErrorHead")]
        [InlineData(-3, 0xFF, "CrcFail")]
        [InlineData(-1, 0x0B, "ErrorTail")]
        [InlineData(3, 0x0A, "ErrorFrameLength")]
        public void DamagedFramesAreRejected(int index, byte value, string expected)
        {
            var frame = Answer(Command.Relay_Setup, 0x01);
            // Negative indexes count from the end: -1 is the last tail byte and -3 is the
            // checksum. Index 3 is the low length byte, changed from 09 to 0A.
            frame[index < 0 ? frame.Length + index : index] = value;
            var r = Packet.ParseAnswer<SimpleData>(Command.Relay_Setup, frame);
            Assert.Equal(expected, r.Item1.ToString());
            Assert.False(r.Item2.Ok);
        }

        [Fact]
        public void WrongAnswerCodeLengthOrContentIsRejected()
        {
            // An answer code that doesn't match the request fails the code check. An extra payload
            // byte fails the length check. A status of 0x02, or an EPC length of 5 with too few
            // bytes after it, fails parsing. A 3-byte frame fails the length check.
            Assert.Equal(ErrorCode.MissAnswerCode,
                Packet.ParseAnswer<SimpleData>(Command.Setting_Fastid_Function, Answer(Command.Relay_Setup, 0x01)).Item1);
            Assert.Equal(ErrorCode.ErrorAnswerLength,
                Packet.ParseAnswer<SimpleData>(Command.Relay_Setup, Answer(Command.Relay_Setup, 0x01, 0x00)).Item1);
            Assert.Equal(ErrorCode.ErrorParse,
                Packet.ParseAnswer<SimpleData>(Command.Relay_Setup, Answer(Command.Relay_Setup, 0x02)).Item1);
            Assert.Equal(ErrorCode.ErrorParse,
                Packet.ParseAnswer<SingleTag>(Command.Continuous_Tag_Search, Answer(Command.Continuous_Tag_Search, 0x01, 0x00, 0x0A, 0x05, 0x30, 0x00)).Item1);
            Assert.Equal(ErrorCode.ErrorFrameLength,
                Packet.ParseAnswer<SimpleData>(Command.Relay_Setup, new byte[] { 0xC8, 0x8C, 0x00 }).Item1);
        }
    }
}
