// Stand-in for the RFID reader devices: not the devices' firmware, only a plain TCP peer on
// 127.0.0.1 that answers what the readers' code sends and reports the tags it is fed.
// Usage: DeviceStandIn <obberen|clou|impinj> <port> [device options] [tags file]
// Tags come one a line, on standard input or from the tags file (lines appended later are read
// too): EPC TID ANTENNA RSSI [RESERVED], hex for EPC, TID and RESERVED, "-" for none.
using System;

namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DeviceStandIn <obberen|clou|impinj> <port> [options] [tags file]");
                return 2;
            }
            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            switch (args[0].ToLowerInvariant())
            {
                case "obberen": ObbeRenDevice.Run(rest); return 0;
                case "clou": ClouDevice.Run(rest); return 0;
                case "impinj": ImpinjDevice.Run(rest); return 0;
            }
            Console.Error.WriteLine("unknown device " + args[0]);
            return 2;
        }
    }
}
