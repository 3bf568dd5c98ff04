namespace ObbeRen.api
{
    /// <summary>
    /// Values start at 0, unlike InventoryMode, so the two enums cannot be cast into each other.
    /// </summary>
    public enum MultiReadMode : byte
    {
        Epc = 00,
        EpcTid = 01,
        EpcTidUser = 02,
        /// <summary>
        /// The former name of Epc: plain inventory, EPC only.
        /// </summary>
        [System.Obsolete]
        NormalInventory = Epc
    }

    /// <summary>
    /// Matches ReadBank except that the reserved bank is not available for filtering.
    /// </summary>
    public enum FilterBank : byte
    {
        Epc = 0x01,
        Tid = 0x02,
        User = 0x03
    }
}
