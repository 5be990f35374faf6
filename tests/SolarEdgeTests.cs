/*
 * Drives the platform against a local SunSpec server that serves a register map from a temporary
 * file. It checks linking, address checks, polling, availability, not-implemented registers,
 * multiple units and unit parsing. Device owns the server and its map, and tests rewrite the map
 * mid-run to change what later polls read. Host builds the platform with a long polling interval
 * and records every add, update, error and invalid-address callback. SilentProxy sits on the
 * connection and leaves one register address unanswered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SunSpecDevice;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The device stand-in on a free port, serving a map file of the test's own.</summary>
    sealed class Device : IDisposable
    {
        // unit 1: inverter 3000 W, grid meter -500 W (importing), battery -400 W at 80 %
        public const string Map = @"unit 1
40000 ""SunS"" 1 65
40004 ""SolarEdge""
40020 ""SE10K""
40052 ""7E1234AB""
40069 103 50 1234 0 0 0 -2 0 0 0 2301 0 0 -1 3000 0 5000 -2
40093 0x00BC 0x614E 0 0 0 0 0 0 0 0 4250 0 0 -2 4 0
40121 1 65
40155 ""Landis+Gyr""
40188 203 105
40206 -500 0 0 0 0
40226 0x000F 0x4240 0 0 0 0 0 0 0x0026 0x25A0 0 0 0 0 0 0 0
57600 ""BYD""
57666 9800f
57708 25.5f 0f 52.1f -7.7f -400f
57732 80.4f 3 0
";
        readonly string path = Path.GetTempFileName();
        readonly SunSpecServer server;

        public Device(string map = Map)
        {
            Write(map);
            // Port 0 lets the server pick a free port, which is read back through Port.
            server = new SunSpecServer(path, 0);
        }

        public int Port => server.Port;

        // written beside and moved into place, so the server never reads half a file
        public void Write(string map)
        {
            File.WriteAllText(path + ".new", map);
            File.Move(path + ".new", path, true);
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(path);
        }

        public static int ClosedPort()
        {
            // Binds a port chosen by the system and releases it at once, so a later connection to
            // it is expected to be refused; tests use it as an address where nothing answers.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Checks up to 200 times, 50 ms apart (about ten seconds in all), then asserts the
            // condition once more so that a timeout fails the test.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    /// <summary>The platform as a host joins it, with what it reports.</summary>
    sealed class Host : IDisposable
    {
        public readonly SOLNOTECSolarEdge Platform;
        /// <summary>
        /// Added and Updated are locked in their callbacks because Refresh polls in the background.
        /// Updated entries carry an " unavailable" suffix when a device is reported as not
        /// available.
        /// </summary>
        public readonly List<string> Added = new List<string>(), Updated = new List<string>(), Errors = new List<string>();
        public int InvalidIP;

        public Host()
        {
            // A polling interval of 3600 seconds keeps the timer from polling within a test, so
            // polls come from the test's own pollingUpdate and Refresh calls.
            Platform = new SOLNOTECSolarEdge()
            {
                pollingSeconds = 3600,
                onAdd = d => { lock (Added) Added.Add(d.ID); },
                onUpdate = d => { lock (Updated) Updated.Add(d.ID + (d.isAvailable ? "" : " unavailable")); },
                onError = e => Errors.Add(e),
                onInvalidIP = () => InvalidIP++
            };
        }

        /// <summary>
        /// Finds a device by ID across inverters, batteries and the three single sensors. The s?.
        /// skips sensors that were not created, such as an absent house use, and First throws when
        /// no device matches.
        /// </summary>
        public SolarEdgeSensor Sensor(string id) => Platform.Inverters.Concat(Platform.Batteries)
            .Concat(new[] { Platform.GridImport, Platform.GridExport, Platform.HouseUse }).First(s => s?.ID == id);

        public void Dispose() => Platform.Dispose();
    }

    /// <summary>
    /// Sits between the platform and the device and swallows every request for one address, so
    /// that address stays silent; Swallowed counts them.
    /// </summary>
    sealed class SilentProxy : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly int devicePort, silent;
        public int Swallowed;

        public SilentProxy(int devicePort, int silent)
        {
            this.devicePort = devicePort;
            this.silent = silent;
            listener.Start();
            // Accepts connections in the background until Dispose stops the listener; the
            // resulting SocketException ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true) relay(listener.AcceptTcpClient());
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        void relay(TcpClient client)
        {
            // Each platform connection gets its own connection to the device. Replies are copied
            // back unchanged on one thread, while requests are inspected on another.
            TcpClient device = new TcpClient("127.0.0.1", devicePort);
            NetworkStream up = client.GetStream(), down = device.GetStream();
            new Thread(() => { try { down.CopyTo(up); } catch (Exception) { } }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                try
                {
                    // every request the platform sends is 12 bytes: header, function, address, count
                    byte[] request = new byte[12];
                    while (true)
                    {
                        up.ReadExactly(request);
                        // Bytes 8 and 9 hold the register address, big-endian. A match is counted
                        // and dropped so the platform gets no reply; any other request is
                        // forwarded whole.
                        if ((request[8] << 8 | request[9]) == silent) Interlocked.Increment(ref Swallowed);
                        else down.Write(request);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();
    }

    public class SolarEdgeTests
    {
        /// <summary>
        /// Device IDs in the order the platform is expected to add them for the default map.
        /// </summary>
        static readonly string[] All = { "Inverter.1", "GridImport", "GridExport", "HouseUse", "Battery.1.1" };

        [Fact]
        public void Link_reports_each_device_with_its_values()
        {
            using (Device device = new Device())
            using (Host host = new Host())
            {
                // Link's result, the platform name and every add callback are checked straight
                // after it returns, with no waiting.
                Assert.True(host.Platform.Link("127.0.0.1", device.Port));

                Assert.True(host.Platform.isLinked);
                Assert.Equal("SolarEdge SE10K", host.Platform.Name);
                Assert.Equal(All, host.Added);
                Assert.All(All, id => Assert.True(host.Sensor(id).isAvailable));

                SolarEdgeInverter inverter = host.Platform.Inverters.Single();
                Assert.Equal(("SolarEdge", "7E1234AB", true), (inverter.Manufacturer, inverter.SerialNumber, inverter.isOn));
                // AC power plus the unit's battery power
                Assert.Equal(2600, inverter.powerMeter.power);
                Assert.Equal(12345.68, inverter.powerMeter.energy);
                Assert.Equal(230.1, inverter.powerMeter.voltage);
                Assert.Equal(12.34, inverter.powerMeter.amperage);
                Assert.Equal(50, inverter.powerMeter.frequency);
                Assert.Equal(42.5, inverter.temperature);

                // The grid meter's -500 W reads as 500 W of import and no export. House use is
                // then the 3000 W of AC power plus that import, 3500, rather than the 2600 W
                // inverter figure.
                Assert.Equal((500, 2500), (host.Sensor("GridImport").powerMeter.power, host.Sensor("GridImport").powerMeter.energy));
                Assert.Equal((0, 1000), (host.Sensor("GridExport").powerMeter.power, host.Sensor("GridExport").powerMeter.energy));
                // generation plus grid import
                Assert.Equal(3500, host.Sensor("HouseUse").powerMeter.power);

                // A single battery is named plainly Battery, and its power keeps its negative
                // sign, -400.
                SolarEdgeSensor battery = host.Sensor("Battery.1.1");
                Assert.Equal(("Battery", "BYD", 80L), (battery.Name, battery.Manufacturer, battery.batteryLevel));
                Assert.Equal((-400, 52.1, -7.7, 25.5), (battery.powerMeter.power, battery.powerMeter.voltage, battery.powerMeter.amperage, battery.temperature));
            }
        }

        [Fact]
        public void Link_fails_on_an_empty_host_nobody_there_and_another_device()
        {
            using (Device other = new Device("unit 1\n40000 1 2\n"))
            using (Host host = new Host())
            {
                // A blank host and a port with nothing listening each raise onInvalidIP, counted 1
                // and then 2.
                Assert.False(host.Platform.Link("  "));
                Assert.Equal(1, host.InvalidIP);

                Assert.False(host.Platform.Link("127.0.0.1", Device.ClosedPort()));
                Assert.Equal(2, host.InvalidIP);

                // a device that answers but is not SunSpec is reported once, as an error
                Assert.False(host.Platform.Link("127.0.0.1", other.Port));
                // The extra poll checks that the error is not repeated. The counter stays at 2
                // because the address did answer.
                host.Platform.pollingUpdate();
                Assert.Equal(2, host.InvalidIP);
                Assert.Single(host.Errors);

                Assert.Empty(host.Added);
                Assert.False(host.Platform.isLinked);
            }
        }

        [Fact]
        public void CheckAddress_tells_SunSpec_from_another_device_and_nobody()
        {
            using (Device device = new Device())
            using (Device other = new Device("unit 1\n40000 1 2\n"))
            using (Device exception = new Device("unit 1\n40069 103\n"))
            using (Host host = new Host())
            {
                // checkAddress has three outcomes: true for a SunSpec device, false when something
                // answers but is not one, and null when nothing conclusive comes back. None of
                // these calls adds a device.
                Assert.True(host.Platform.checkAddress("127.0.0.1", device.Port));
                Assert.False(host.Platform.checkAddress("127.0.0.1", other.Port));
                Assert.False(host.Platform.checkAddress("127.0.0.1", exception.Port));
                Assert.Null(host.Platform.checkAddress("127.0.0.1", Device.ClosedPort()));
                Assert.Null(host.Platform.checkAddress(""));
                // a unit that does not answer is inconclusive
                Assert.Null(host.Platform.checkAddress("127.0.0.1", device.Port, "2"));

                Assert.Empty(host.Added);
            }
        }

        [Fact]
        public void A_later_poll_updates_the_devices_whose_values_changed()
        {
            using (Device device = new Device())
            using (Host host = new Host())
            {
                Assert.True(host.Platform.Link("127.0.0.1", device.Port));

                // Only the grid meter changes, from -500 to -700, so import becomes 700 and house
                // use becomes 3000 + 700 = 3700.
                device.Write(Device.Map.Replace("40206 -500", "40206 -700"));
                // The test waits after Refresh for the last expected update, HouseUse, and then
                // requires exactly the two changed devices in that order.
                host.Platform.Refresh();

                Device.WaitFor(() => host.Updated.Contains("HouseUse"));
                Assert.Equal(new[] { "GridImport", "HouseUse" }, host.Updated);
                Assert.Equal(700, host.Sensor("GridImport").powerMeter.power);
                Assert.Equal(3700, host.Sensor("HouseUse").powerMeter.power);
            }
        }

        [Fact]
        public void Three_failed_polls_mark_the_devices_unavailable_until_a_poll_succeeds()
        {
            using (Device device = new Device())
            using (Host host = new Host())
            {
                Assert.True(host.Platform.Link("127.0.0.1", device.Port));

                // the inverter block no longer answers
                device.Write(Device.Map.Replace("40069 103", "40070 103"));
                // Moving the block to 40070 makes the inverter read fail, and the first two
                // failures report nothing.
                host.Platform.pollingUpdate();
                host.Platform.pollingUpdate();
                Assert.Empty(host.Updated);

                // The third failure marks all five devices unavailable, reported in the order of
                // All.
                host.Platform.pollingUpdate();
                Assert.Equal(All.Select(id => id + " unavailable"), host.Updated);

                host.Updated.Clear();
                device.Write(Device.Map);
                // One good poll restores availability. The update order is not fixed, so both
                // sides are sorted; Added is unchanged, so no device is added twice.
                host.Platform.pollingUpdate();
                Assert.Equal(All.OrderBy(id => id), host.Updated.OrderBy(id => id));
                Assert.All(All, id => Assert.True(host.Sensor(id).isAvailable));
                Assert.Equal(All, host.Added);
            }
        }

        [Fact]
        public void Dispose_marks_the_devices_unavailable_and_stops_polling()
        {
            using (Device device = new Device())
            using (Host host = new Host())
            {
                Assert.True(host.Platform.Link("127.0.0.1", device.Port));

                // Dispose unlinks and reports every device unavailable, in order.
                host.Platform.Dispose();
                Assert.False(host.Platform.isLinked);
                Assert.Equal(All.Select(id => id + " unavailable"), host.Updated);

                device.Write(Device.Map.Replace("40206 -500", "40206 -700"));
                host.Platform.Refresh();
                // With polling stopped, no update can arrive, so after half a second import still
                // reads the old 500 rather than 700.
                Thread.Sleep(500);
                Assert.Equal(500, host.Sensor("GridImport").powerMeter.power);
            }
        }

        [Fact]
        public void A_register_marked_not_implemented_gives_no_reading()
        {
            // current 0xFFFF (unsigned) and power 0x8000 (signed)
            using (Device device = new Device(Device.Map.Replace("103 50 1234", "103 50 0xFFFF").Replace("-1 3000 0", "-1 0x8000 0")))
            using (Host host = new Host())
            {
                // Link still succeeds even though the inverter's AC power and current read as not
                // implemented.
                Assert.True(host.Platform.Link("127.0.0.1", device.Port));

                SolarEdgeInverter inverter = host.Platform.Inverters.Single();
                Assert.Null(inverter.AcPower);
                Assert.False(inverter.powerMeter.powerReported);
                Assert.False(inverter.powerMeter.amperageReported);
                // Voltage is unaffected, so only the marked registers drop out.
                Assert.True(inverter.powerMeter.voltageReported);
                // house use is not derived without the inverter's power
                Assert.Null(host.Platform.HouseUse);
            }
        }

        [Fact]
        public void Units_name_and_number_the_devices_of_each_inverter()
        {
            // The second unit repeats the first, with its battery at -100 W instead of -400 W.
            using (Device device = new Device(Device.Map + Device.Map.Replace("unit 1", "unit 2").Replace("-400f", "-100f")))
            using (Host host = new Host())
            {
                // Units are given as "2,1", so unit 2 is read first.
                Assert.True(host.Platform.Link("127.0.0.1", device.Port, "2,1"));

                // Names number devices by position, while battery IDs keep the unit number. The
                // first inverter is unit 2, whose battery has the ID Battery.2.1 and the name
                // Battery 1.
                Assert.Equal(new[] { "Inverter 1", "Inverter 2" }, host.Platform.Inverters.Select(i => i.Name));
                Assert.Equal(new[] { "Battery.2.1", "Battery.1.1" }, host.Platform.Batteries.Select(b => b.ID));
                Assert.Equal(new[] { "Battery 1", "Battery 2" }, host.Platform.Batteries.Select(b => b.Name));
                // each inverter adds its own unit's batteries
                Assert.Equal(new double?[] { 2900, 2600 }, host.Platform.Inverters.Select(i => i.powerMeter.power));
                // the first grid meter drives the grid sensors; house use is both inverters plus import
                Assert.Equal(500, host.Platform.GridImport.powerMeter.power);
                // 6500 is 3000 W of AC power from each inverter plus 500 W of import; battery
                // power is not part of house use.
                Assert.Equal(6500, host.Platform.HouseUse.powerMeter.power);
            }
        }

        [Fact]
        public void A_battery_base_that_stays_silent_is_probed_three_times_then_dropped()
        {
            using (Device device = new Device())
            using (SilentProxy proxy = new SilentProxy(device.Port, 57856))
            using (Host host = new Host())
            {
                // A one-second timeout keeps each unanswered request short.
                host.Platform.timeoutSeconds = 1;
                Assert.True(host.Platform.Link("127.0.0.1", proxy.Port));
                // The link and three polls give four chances, yet exactly three requests are
                // swallowed, so the silent address is no longer asked after its third silence.
                for (int i = 0; i < 3; i++) host.Platform.pollingUpdate();

                Assert.Equal(3, proxy.Swallowed);
                // the battery that answers is still read
                Assert.Equal(-400, host.Sensor("Battery.1.1").powerMeter.power);
            }
        }

        [Fact]
        public void ParseUnits_keeps_valid_distinct_units_in_order_or_unit_1()
        {
            // Commas, semicolons and spaces all separate units. The repeated 3 is kept once, 300,
            // x, 0 and 248 are dropped, and 247 is kept, so valid units run from 1 to 247 in
            // first-seen order.
            Assert.Equal(new byte[] { 3, 1, 247 }, SOLNOTECSolarEdge.parseUnits("3, 1;3 300 x 0 248 247"));
            // Null input, or input with no valid unit, falls back to unit 1.
            Assert.Equal(new byte[] { 1 }, SOLNOTECSolarEdge.parseUnits(null));
            Assert.Equal(new byte[] { 1 }, SOLNOTECSolarEdge.parseUnits("0, 300"));
        }
    }
}
