/*
 * Failure kinds for reader calls, with Ok first as the default, and a tag record holding antenna
 * number, EPC, TID and Rssi.
 */
namespace ObbeRen.sdk
{
    public enum FailType
    {
        Ok,
        NotConnected,
        InventoryRunned,
        FrameSendFail,
        FrameReadFail,
        NetworkFail,
        PrefixError,
        FrameDataError,
        CommandFail,
        EmptyRead
    }

    public struct TagInfo
    {
        public int AntNo;
        public string Epc;
        public string Tid;
        public double Rssi;
        public string Reserved;
    }
}
