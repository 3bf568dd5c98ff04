using System;

namespace ObbeRen.api
{
    /// <summary>
    /// Frame layer of the module protocol:
    /// C8 8C | length (2 bytes, big-endian, whole frame) | command | payload | checksum | 0D 0A.
    /// The checksum is the XOR of the length, command and payload bytes, and an answer carries the
    /// request code plus one.
    /// </summary>
    internal static class Packet
    {
        /// <summary>
        /// Head 2, length 2, command 1, checksum 1 and tail 2 bytes around the payload.
        /// </summary>
        private const int Overhead = 8;

        public static byte[] CreateFrame(Command cmd, IFrameData data)
        {
            var payload = data == null ? new byte[0] : data.ToFrameBytes();
            var frame = new byte[payload.Length + Overhead];
            frame[0] = 0xC8;
            frame[1] = 0x8C;
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)frame.Length;
            frame[4] = (byte)cmd;
            payload.CopyTo(frame, 5);
            frame[frame.Length - 3] = Checksum(frame);
            frame[frame.Length - 2] = 0x0D;
            frame[frame.Length - 1] = 0x0A;
            return frame;
        }

        /// <summary>
        /// The answer is parsed into the value that is returned, so struct answers keep their
        /// fields; on any error the second item is default(T).
        /// </summary>
        public static Tuple<ErrorCode, T> ParseAnswer<T>(Command cmd, byte[] frame) where T : IAnswerData, new()
        {
            T answer = new T();
            var err = Check(cmd, frame);
            if (err == ErrorCode.Ok)
            {
                var payload = new byte[frame.Length - Overhead];
                Array.Copy(frame, 5, payload, 0, payload.Length);
                if (answer.IsFixedLen && payload.Length != answer.NeedLen)
                    err = ErrorCode.ErrorAnswerLength;
                else if (!answer.FromFrameBytes(payload))
                    err = ErrorCode.ErrorParse;
            }
            return new Tuple<ErrorCode, T>(err, err == ErrorCode.Ok ? answer : default(T));
        }

        private static ErrorCode Check(Command cmd, byte[] frame)
        {
            if (frame == null || frame.Length < Overhead)
                return ErrorCode.ErrorFrameLength;
            if (frame[0] != 0xC8 || frame[1] != 0x8C)
                return ErrorCode.ErrorHead;
            if ((frame[2] << 8) + frame[3] != frame.Length)
                return ErrorCode.ErrorFrameLength;
            if (frame[frame.Length - 2] != 0x0D || frame[frame.Length - 1] != 0x0A)
                return ErrorCode.ErrorTail;
            if (frame[frame.Length - 3] != Checksum(frame))
                return ErrorCode.CrcFail;
            if (frame[4] != (byte)((byte)cmd + 1))
                return ErrorCode.MissAnswerCode;
            return ErrorCode.Ok;
        }

        private static byte Checksum(byte[] frame)
        {
            byte sum = 0;
            for (int i = 2; i < frame.Length - 3; i++)
                sum ^= frame[i];
            return sum;
        }
    }
}
