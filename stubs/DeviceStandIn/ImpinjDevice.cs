namespace DeviceStandIn
{
    // Stand-in for the Impinj device: filled in with its reader's work.
    public static class ImpinjDevice
    {
        public static void Run(string[] args)
        {
            throw new System.NotImplementedException("Impinj device");
        }
    }
}
