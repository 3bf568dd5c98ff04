/*
 * Byte-backed option enums for inventory mode, read bank and RF link. InventoryMode starts at 1,
 * so its default value of zero has no name.
 */
namespace ObbeRen.api
{
    public enum InventoryMode : byte
    {
        Epc = 1,
        Tid = 2,
        User = 3,
        Reversed = 4,
        EpcTid = 5,
        EpcUser = 6,
        EpcTidUser = 7
    }

    public enum ReadBank : byte
    {
        Reversed = 0,
        Epc = 1,
        Tid = 2,
        User = 3
    }

    public enum RfLink : byte
    {
        DSB_ASK_FM0_40KHz = 0,
        PR_ASK_Miller4_250KHz = 1,
        PR_ASK_Miller4_300KHz = 2,
        DSB_ASK_FM0_400KHz = 3
    }
}
