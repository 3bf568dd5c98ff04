namespace DeviceStandIn
{
    // Stand-in for the ObbeRen device: filled in with its reader's work.
    public static class ObbeRenDevice
    {
        public static void Run(string[] args)
        {
            throw new System.NotImplementedException("ObbeRen device");
        }
    }
}
