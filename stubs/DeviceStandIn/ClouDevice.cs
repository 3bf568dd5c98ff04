namespace DeviceStandIn
{
    // Stand-in for the Clou device: filled in with its reader's work.
    public static class ClouDevice
    {
        public static void Run(string[] args)
        {
            throw new System.NotImplementedException("Clou device");
        }
    }
}
