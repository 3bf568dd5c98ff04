// Stand-in for the Clou RFIDReaderAPI SDK: the types the Clou readers (ReaderClouCL7206C2, ReaderClouCL7206C8) use, with only
// the members they call. Written from those callers, not from the vendor's SDK.
using System;

namespace RFIDReaderAPI
{
    /// <summary>Antennas as a bit mask: antenna n is bit n-1.</summary>
    [Flags]
    public enum eAntennaNo { _1 = 1, _2 = 2, _3 = 4, _4 = 8, _5 = 16, _6 = 32, _7 = 64, _8 = 128 }

    public enum eReadType { Inventory }

    public enum eMatchCode { None }

    public enum eHandleResult { eSucceed = 0, eFail = 1 }

    public enum eGPO { _1 = 1, _2 = 2, _3 = 3, _4 = 4 }

    public enum eGPOState { Low = 0, High = 1 }
}

namespace RFIDReaderAPI.Models
{
    /// <summary>One tag report; ANTn_COUNT is how often antenna n saw it.</summary>
    public class Tag_Model
    {
        public string EPC = "";
        public string TID = "";
        public string TagetData = "";
        public double RSSI;
        public long TotalCount;
        public int ANT1_COUNT, ANT2_COUNT, ANT3_COUNT, ANT4_COUNT, ANT5_COUNT, ANT6_COUNT, ANT7_COUNT, ANT8_COUNT;
    }

    /// <summary>A GPI change; the stand-in device reports none, so it has no members here.</summary>
    public class GPI_Model
    {
    }
}

namespace RFIDReaderAPI.Interface
{
    using RFIDReaderAPI.Models;

    /// <summary>The callbacks a reader gets from a connection.</summary>
    public interface IAsynchronousMessage
    {
        void OutPutTags(Tag_Model tag);
        void OutPutTagsOver();
        void PortClosing(string connID);
        void PortConnecting(string connID);
        void PortConneting(string connID);
        void WriteDebugMsg(string msg);
        void WriteLog(string msg);
        void GPIControlMsg(GPI_Model gpi_model);
        void GPIControlMsg(int gpiIndex, int gpiState, int startOrStop);
    }
}

namespace RFIDReaderAPI.MyHelper
{
    public static class MyString
    {
        public static string ByteToString(byte b)
        {
            return b.ToString("X2");
        }

        public static string ByteToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
