namespace ExportPluginsTypes
{
    /// <summary>
    /// Names the fields of a tag read; the Src entries are typed source values.
    /// </summary>
    public enum DataBlock
    {
        EPC,
        TID,
        Date,
        Antenna,
        ReaderName,
        AntName,
        Rssi,
        ReadCount,
        SrcInt,
        SrcDbl,
        SrcStr,
        SrcDate,
        SrcBool,
        SrcObj,
    }
}
