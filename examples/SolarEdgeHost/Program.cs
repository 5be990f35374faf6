/*
 * Does the control processor's part, which can't be had here: links the SolarEdge platform to an
 * inverter, prints what it reports while it polls for a while, then disposes it.
 * Usage: SolarEdgeHost HOST [PORT] [UNITS] [SECONDS]
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SolarEdgeHost
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 with a usage line when no host is given, otherwise 0 after the wait; a port or
        /// seconds argument that is not a number makes int.Parse throw.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SolarEdgeHost HOST [PORT] [UNITS] [SECONDS]");
                return 2;
            }

            string host = args[0];
            // Port 0 and empty units are the defaults and go unchanged to checkAddress and Link.
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
            string units = args.Length > 2 ? args[2] : string.Empty;
            int seconds = args.Length > 3 ? int.Parse(args[3]) : 30;

            // The using block disposes the platform once the wait ends, or sooner if a call inside
            // throws; pollingSeconds 5 overrides the base default of 30.
            using (SOLNOTECSolarEdge solarEdge = new SOLNOTECSolarEdge()
            {
                pollingSeconds = 5,
                onAdd = d => Console.WriteLine("add    " + describe(d)),
                onUpdate = d => Console.WriteLine("update " + describe(d)),
                onError = e => Console.WriteLine("error  " + e),
                onInvalidIP = () => Console.WriteLine("invalid address " + host),
                onStatus = s => Console.WriteLine($"status {s} linked {s.isLinked}"),
                onException = (where, e) => Console.WriteLine($"exception {where}: {e.Message}")
            })
            {
                // A null result means the check could not decide, printed as "inconclusive".
                bool? check = solarEdge.checkAddress(host, port, units);
                Console.WriteLine("checkAddress " + (check.HasValue ? check.Value.ToString() : "inconclusive"));

                Console.WriteLine("Link " + solarEdge.Link(host, port, units));

                // The main thread only sleeps here, so output during the wait comes from the
                // callbacks set above.
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            }

            return 0;
        }

        /// <summary>
        /// Only sensor devices list readings, and only those whose Reported flag is true. For
        /// example, power 1200 and voltage 230.1 give "1 [Inverter] available 1200 W, 230.1 V"; any
        /// other device ends with an empty list.
        /// </summary>
        static string describe(SOLNOTECBaseDevice device)
        {
            List<string> values = new List<string>();

            if (device is SOLNOTECSensorDevice s)
            {
                SOLNOTECPowerMeter m = s.powerMeter;
                if (m.powerReported) values.Add($"{m.power} W");
                if (m.energyReported) values.Add($"{m.energy} kWh");
                if (m.voltageReported) values.Add($"{m.voltage} V");
                if (m.amperageReported) values.Add($"{m.amperage} A");
                if (m.frequencyReported) values.Add($"{m.frequency} Hz");
                if (s.temperatureReported) values.Add($"{s.temperature} C");
                if (s.batteryLevelReported) values.Add($"{s.batteryLevel} %");
            }

            return $"{device.ID} [{device.Name}] {(device.isAvailable ? "available" : "unavailable")} {string.Join(", ", values)}";
        }
    }
}
