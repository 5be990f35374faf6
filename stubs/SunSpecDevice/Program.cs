/*
 * Stand-in for the inverter, which is a device: serves a register map on 127.0.0.1 until it is
 * stopped. Usage: SunSpecDevice MAPFILE [PORT]
 */
using System;
using System.Threading;

namespace SunSpecDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SunSpecDevice MAPFILE [PORT]");
                return 2;
            }

            using (SunSpecServer server = new SunSpecServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 1502))
            {
                Console.WriteLine($"SunSpecDevice: serving {args[0]} on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
