/*
 * Connects to a SunSpec inverter over Modbus/TCP and keeps a set of sensors for its inverters,
 * grid import and export, house use and batteries. Link clears the discovery caches, runs one pass
 * synchronously and then hands later passes to a SOLNOTECPolling scheduler that calls
 * pollingUpdate. Each pass goes through poll_data, which walks every configured unit through
 * sweepInverter, sweepInverterMeter and sweepBatteries, sharing the created and changed lists and
 * the present set. New sensors are then reported through onAdd and changed ones through onUpdate.
 * A poll ticket lets Link and Dispose cancel a pass that is already running, and dsync keeps two
 * passes from running at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Holds the sensor hierarchy and the discovery state for one Modbus host, which may serve
    /// several unit ids.
    /// </summary>
    public class SOLNOTECSolarEdge : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        // ------------------------------------------------------------- meta --

        public const int cPort = 1502; // SolarEdge Modbus/TCP

        /// <summary>
        /// Manufacturer of every sensor, and of an inverter whose common block reports an empty
        /// manufacturer.
        /// </summary>
        public const string cManufacturer = "SolarEdge";

        /// <summary>
        /// Raised with this instance at the end of every pass that poll_data completes.
        /// </summary>
        public Action<SOLNOTECSolarEdge> onStatus;

        // ------------------------------------------------------- connection --

        int _ModbusPort = cPort;
        /// <summary>
        /// Link overwrites this only when it is given a port above zero; checkAddress falls back to
        /// it in the same way.
        /// </summary>
        public int ModbusPort
        {
            get { return _ModbusPort; }
            set { _ModbusPort = value; }
        }

        /// <summary>
        /// poll_data turns this into the per-request timeout with a floor of one second, so 0 or a
        /// negative value gives 1000 ms.
        /// </summary>
        int _timeoutSeconds = 3;
        public int timeoutSeconds
        {
            get { return _timeoutSeconds; }
            set { _timeoutSeconds = value; }
        }

        /// <summary>
        /// Never empty: parseUnits always returns at least unit 1. The first entry is the unit
        /// whose inverter must answer for a pass to succeed, and it also names this instance.
        /// </summary>
        List<byte> _Units = new List<byte>() { 1 };
        public List<byte> Units
        {
            get { return _Units; }
            private set { _Units = value; }
        }

        /// <summary>
        /// Empty until the first unit's inverter is discovered, then "SolarEdge " plus that
        /// inverter's model, trimmed.
        /// </summary>
        string _Name = string.Empty;
        public string Name
        {
            get { return _Name; }
            private set { _Name = value; }
        }

        // ------------------------------------------------------- hierarchy ---

        List<SolarEdgeInverter> _Inverters = new List<SolarEdgeInverter>();
        public List<SolarEdgeInverter> Inverters
        {
            get { return _Inverters; }
            private set { _Inverters = value; }
        }

        /// <summary>
        /// GridImport and GridExport are created together from the first matching grid meter, so
        /// they are either both null or both set.
        /// </summary>
        SolarEdgeSensor _GridImport;
        public SolarEdgeSensor GridImport
        {
            get { return _GridImport; }
            private set { _GridImport = value; }
        }

        SolarEdgeSensor _GridExport;
        public SolarEdgeSensor GridExport
        {
            get { return _GridExport; }
            private set { _GridExport = value; }
        }

        SolarEdgeSensor _HouseUse;
        public SolarEdgeSensor HouseUse
        {
            get { return _HouseUse; }
            private set { _HouseUse = value; }
        }

        /// <summary>
        /// Battery IDs take the form Battery.{unit}.{n}; poll_data relies on the "Battery.{unit}."
        /// prefix to add a unit's battery power into its inverter's reading.
        /// </summary>
        List<SolarEdgeSensor> _Batteries = new List<SolarEdgeSensor>();
        public List<SolarEdgeSensor> Batteries
        {
            get { return _Batteries; }
            private set { _Batteries = value; }
        }

        // ---------------------------------------------------------- polling --

        Support.SOLNOTECPolling polling;
        /// <summary>
        /// Ticket counter. Link and Dispose increment it under sync, and a pass started under an
        /// older value abandons its work at the next check.
        /// </summary>
        volatile int poll;
        // consecutive failed polls
        int pollFail;

        /// <summary>
        /// Set when a host answers without the SunSpec marker. It keeps onError from repeating on
        /// every pass and stops Link from also raising onInvalidIP. Only Link clears it.
        /// </summary>
        bool deviceError;

        /// <summary>
        /// Guards the ticket increment and the isLinked transition. dsync is the separate lock that
        /// serializes whole passes.
        /// </summary>
        readonly object sync = new object();

        // guards the discovery caches, which polling and Link both touch
        readonly object dsync = new object();

        // consecutive failed probes per unit and battery address
        readonly Dictionary<int, int> probeFails = new Dictionary<int, int>();
        /// <summary>
        /// Per unit, the battery base addresses kept by the last pass. Later passes probe only
        /// these until Link clears the cache.
        /// </summary>
        readonly Dictionary<byte, List<int>> invBatAddr = new Dictionary<byte, List<int>>();
        /// <summary>
        /// Per unit, the meter block addresses kept by the first discovery pass, including
        /// addresses that only timed out, so they are retried.
        /// </summary>
        readonly Dictionary<byte, List<int>> invMeterAddr = new Dictionary<byte, List<int>>();
        // every sensor reported through onAdd since connect
        readonly HashSet<string> added = new HashSet<string>();
        // sensors confirmed present on the current enumeration
        readonly HashSet<SolarEdgeSensor> present = new HashSet<SolarEdgeSensor>();

        // battery register blocks, one per battery
        static readonly int[] batteryBases = { 57600, 57856, 58368 };

        /// <summary>
        /// Falls back on the host address until discovery has set Name.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name)) return Name;

            return "SolarEdge " + Address;
        }

        /// <summary>
        /// Pushes the console sink down to the scheduler and to every sensor that exists at the
        /// time; sensors created later pick up onConsole as they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke($"SOLNOTECSolarEdge.setConsole");

            if (polling != null) polling.onConsole = console;

            foreach (SolarEdgeSensor s in sensors())
                s.onConsole = console;
        }

        /// <summary>Connect to the SolarEdge network and begin polling.</summary>
        /// <param name="host">IP address or hostname of the inverter</param>
        /// <param name="port">Modbus/TCP port; 0 uses the configured port</param>
        /// <param name="units">comma delimited Modbus unit ids to read; empty
        /// reads unit 1</param>
        public bool Link(string host, int port = 0, string units = "")
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.Link {host} port {port} units {units}");

            bool ok = false;

            try
            {
                // Dispose increments the ticket, stops the old scheduler and marks any linked
                // sensors unavailable, so nothing from the previous connection survives into the
                // new one. Existing sensor objects are kept.
                Dispose();

                // A null or blank host becomes empty and is rejected below, after the old
                // connection has already been torn down.
                Address = host?.Trim() ?? string.Empty;
                if (port > 0) ModbusPort = port;
                // Clearing added below makes every sensor, including ones kept from an earlier
                // connection, be announced again through onAdd on the next successful pass.
                Units = parseUnits(units);

                deviceError = false;
                pollFail = 0;
                lock (dsync)
                {
                    invMeterAddr.Clear();
                    invBatAddr.Clear();
                    probeFails.Clear();
                    added.Clear();
                }
                int ticket;
                // The ticket is taken after the caches are reset, so a pass still running from
                // before sees a different ticket and gives up.
                lock (sync)
                {
                    poll++;
                    ticket = poll;
                }

                // No scheduler is created on this path, so nothing polls until Link is called
                // again with a host.
                if (Address == string.Empty)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }

                // initial discovery is synchronous so Link can report
                // success or failure
                onBegin?.Invoke();
                try
                {
                    lock (dsync) ok = poll_data(ticket);
                }
                finally { onEnd?.Invoke(); }

                // connect attempt failed and no inverter check has already
                // flagged a wrong host
                if (!ok && !deviceError) onInvalidIP?.Invoke();

                // The scheduler is started even when the first pass failed, so a host that is
                // unreachable now is retried on its own.
                polling = new Support.SOLNOTECPolling()
                {
                    onConsole = onConsole,
                    onException = onException,
                    onTimedout = pollingUpdate,
                    backoffMaximum = 300
                };

                // After a failed first pass, Failed() moves the scheduler onto its backoff
                // schedule, which is capped at 300 by backoffMaximum.
                polling.Start(pollingSeconds);

                // fall back on the backoff schedule when the first attempt
                // failed
                if (!ok) polling.Failed();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSolarEdge.Link", e);
                return false;
            }

            return ok;
        }

        /// <summary>Probe an address without disturbing the running connection.</summary>
        /// <param name="host">IP address or hostname of the inverter</param>
        /// <param name="port">Modbus/TCP port; 0 uses the configured port</param>
        /// <param name="units">comma delimited unit ids; the first is probed</param>
        /// <returns>true confirmed, false reachable but not SunSpec, null inconclusive</returns>
        public bool? checkAddress(string host, int port = 0, string units = "")
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.checkAddress {host} port {port}");

            try
            {
                if (string.IsNullOrEmpty(host?.Trim())) return null;

                // Uses its own short-lived connection with shorter timeouts than polling, and
                // touches none of the instance's caches or sensors.
                using (Support.SOLNOTECModbus m = new Support.SOLNOTECModbus()
                {
                    onConsole = onConsole,
                    onException = onException,
                    timeoutMs = 2000,
                    connectTimeout = 3
                })
                {
                    // null here means the host could not be reached at all, which is different
                    // from a reachable host that is not SunSpec.
                    if (!m.Connect(host.Trim(), port > 0 ? port : ModbusPort)) return null;

                    // Probes only the first parsed unit; an empty units string probes unit 1.
                    ushort[] r = m.ReadHolding(parseUnits(units)[0], 40000, 2);
                    // No data and no Modbus exception code means a timeout. That outcome is
                    // inconclusive, whereas an exception response counts as a definite answer from
                    // the wrong kind of device.
                    bool inconclusive = r == null && m.lastException == 0;

                    m.Disconnect();

                    if (inconclusive) return null;

                    // a response isn't enough: another Modbus device may answer
                    // at the address -- require the SunSpec "SunS" marker
                    return r != null && isSunS(r);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSolarEdge.checkAddress", e);
            }

            return null;
        }

        /// <summary>Timer callback to refresh every device over the connection.</summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.pollingUpdate");

            bool ok;
            // The ticket and scheduler are captured before the pass, so the outcome is credited to
            // the scheduler that started it.
            int ticket = poll;
            Support.SOLNOTECPolling pl = polling;

            // Waits behind Link's synchronous pass or an earlier timer pass, so the caches and
            // sensors are only ever touched by one pass at a time.
            lock (dsync) ok = poll_data(ticket);

            // If Link or Dispose ran during the pass, the result belongs to an old connection and
            // updates neither the failure count nor the scheduler.
            if (ticket != poll) return;

            if (ok)
            {
                pollFail = 0;
                pl?.Succeeded();
            }
            else
            {
                // Checked for equality so that deviceLink runs once per outage, on the third
                // consecutive failure, rather than on every later failure. A later success makes
                // poll_data restore availability sensor by sensor.
                pollFail++;
                pl?.Failed();

                // three consecutive failures mark every device unavailable
                if (pollFail == 3) deviceLink(false);
            }
        }

        /// <summary>
        /// Does nothing before Link has created a scheduler or after Dispose.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.Refresh");

            polling?.PollNow();
        }

        public override void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.Dispose");

            try
            {
                // Incrementing the ticket first makes any pass in flight drop its results rather
                // than report against a disposed connection.
                lock (sync) poll++;

                polling?.Dispose();
                polling = null;

                // Runs while isLinked is still true, so deviceLink raises onUpdate for each sensor
                // it marks unavailable before the flag is cleared.
                if (isLinked) deviceLink(false);

                isLinked = false;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECSolarEdge.Dispose", e);
            }
        }

        /// <summary>Parses a delimited list of Modbus unit ids (1..247); unit 1 when none.</summary>
        public static List<byte> parseUnits(string units)
        {
            List<byte> list = new List<byte>();

            // Example: "3, 1;3 300 x" gives [3, 1]. 300 fails the byte parse, the second 3 is a
            // duplicate and x is not a number. The value 0 and anything above 247 are also
            // dropped.
            foreach (string s in (units ?? string.Empty).Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte u;
                if (byte.TryParse(s.Trim(), out u) && u >= 1 && u <= 247 && !list.Contains(u))
                    list.Add(u);
            }

            // A list with no usable ids falls back to unit 1, so callers can always index [0].
            if (list.Count == 0) list.Add(1);

            return list;
        }

        /// <summary>
        /// Shared factory for every sensor built here except inverters: grid, house and battery
        /// sensors alike. It wires in the current console sink.
        /// </summary>
        SolarEdgeSensor newSensor(string id, string name)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.newSensor {id}");

            SolarEdgeSensor s = new SolarEdgeSensor(this, id, name)
            {
                onConsole = onConsole
            };

            return s;
        }

        // -------------------------------------------------- modbus polling --

        /// <summary>
        /// Walks each configured unit for a SunSpec inverter, its meters and
        /// its batteries, then works out house use and reports new and
        /// changed devices.
        /// </summary>
        bool poll_data(int ticket)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.poll_data {ticket} isLinked {isLinked}");

            // Checked before connecting and again after each unit and after the connection closes,
            // so a cancelled pass stops at the next checkpoint without raising any events.
            if (ticket != poll) return false;

            // devices whose values changed, and devices created this pass
            List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> changed = new List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice>();
            List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> created = new List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice>();

            // a fresh enumeration re-evaluates presence on every sensor found
            // this pass
            present.Clear();

            // The Modbus client lives for one pass only; the finally block and the using statement
            // close it even when a sweep throws.
            using (Support.SOLNOTECModbus m = new Support.SOLNOTECModbus()
            {
                onConsole = onConsole,
                onException = onException,
                timeoutMs = Math.Max(1, timeoutSeconds) * 1000,
                connectTimeout = 5,
                gapMs = 100
            })
            {
                try
                {
                    if (!m.Connect(Address, ModbusPort)) return false;

                    double generation = 0;
                    // allAnswered goes false when a unit other than the first has no inverter.
                    // House use is then not derived from generation, because the generation total
                    // would be short.
                    bool anyInverter = false, allAnswered = true;
                    double? gridImport = null, houseMeter = null;
                    int index = 0;

                    // The same connection serves every unit. created and changed collect results
                    // across units, and gridImport and houseMeter accumulate across units through
                    // ref.
                    foreach (byte u in Units)
                    {
                        if (ticket != poll) return false;

                        // index counts units in order and is used only to number the inverter
                        // names when there are several.
                        SolarEdgeInverter inv = sweepInverter(m, u, index++, created, changed);
                        if (inv == null)
                        {
                            // no inverter at the first unit means the wrong host
                            if (u == Units[0]) return false;
                            allAnswered = false;
                            continue;
                        }

                        sweepInverterMeter(m, u, created, changed, ref gridImport, ref houseMeter);
                        sweepBatteries(m, u, created, changed);

                        // An inverter with no AC power reading is left out of the generation total
                        // and is not re-flowed here.
                        if (inv.AcPower.HasValue)
                        {
                            generation += inv.AcPower.Value;
                            anyInverter = true;

                            string prefix = $"Battery.{u}.";
                            // Sums the power of this unit's batteries; a battery with no power
                            // reading counts as 0.
                            double battery = Batteries.Where(s => s.ID.StartsWith(prefix)).Sum(s => s.powerMeter.power.GetValueOrDefault());

                            // Example: AcPower 2000 and battery total -300 give 1700, while
                            // AcPower 100 and battery -300 give 0 because of the floor. The
                            // generation total above still uses the raw AcPower.
                            if (inv.UpdateMeterProperties(Math.Max(0d, Math.Round(inv.AcPower.Value + battery)), inv.LifetimeKWh))
                                changed.Add(inv);
                        }
                    }

                    m.Disconnect();

                    // without a consumption meter, house use is generation plus
                    // grid import, once every inverter has answered
                    double? house = houseMeter;
                    // Example: 3000 W generation and a meter reading of -500 W (gridImport 500)
                    // give 3500. A meter reading of 1200 W (gridImport -1200) gives 1800, and a
                    // negative result is floored at 0.
                    if (!house.HasValue && gridImport.HasValue && anyInverter && allAnswered)
                        house = Math.Max(0d, generation + gridImport.Value);

                    if (house.HasValue)
                    {
                        if (HouseUse == null)
                        {
                            HouseUse = newSensor("HouseUse", "House Use");
                            HouseUse.powerMeter.hasPower = true;
                            created.Add(HouseUse);
                        }

                        if (HouseUse.UpdateMeterProperties(Math.Round(house.Value), null))
                            changed.Add(HouseUse);

                        present.Add(HouseUse);
                    }
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECSolarEdge.poll_data", e);
                    return false;
                }
                finally
                {
                    m.Disconnect();
                }
            }

            // A cancelled pass returns before it changes the link state or reports anything.
            if (ticket != poll) return false;

            // The ticket is checked again under sync because Dispose increments it under the same
            // lock, so isLinked cannot be set after a Dispose has already finished.
            lock (sync)
            {
                if (ticket != poll) return false;

                // Only the first successful pass after a connect sets isLinked and isOnline; later
                // passes skip this block.
                if (!isLinked)
                {
                    isLinked = true;
                    isOnline = true;

                    onConsole?.Invoke($"SOLNOTECSolarEdge.poll_data linked [{Name}] with [{created.Count}] device(s)");
                }
            }

            // sensors not yet reported
            List<SolarEdgeSensor> fresh = sensors().Where(s => !added.Contains(s.ID)).ToList();

            // IDs are recorded before the events are raised, so a sensor is announced through
            // onAdd once per connection even if a later event handler throws.
            foreach (SolarEdgeSensor s in fresh) added.Add(s.ID);

            // sensors that answered again are marked available, so onUpdate
            // below fires for their restoration
            foreach (SolarEdgeSensor s in present)
            {
                if (!s.isAvailable)
                {
                    s.isAvailable = true;

                    if (!changed.Contains(s)) changed.Add(s);
                }
            }

            if (ticket != poll) return false;

            // A sensor reported through onAdd does not also get onUpdate in the same pass: the
            // loop below skips every fresh sensor.
            foreach (SolarEdgeSensor s in fresh)
                onAdd?.Invoke(s);

            // what was already presented gets its values refreshed
            foreach (SOLNOTEC.BaseClass.SOLNOTECBaseDevice d in changed.Distinct().Where(d => !fresh.Contains(d as SolarEdgeSensor)))
                onUpdate?.Invoke(d);

            // Reached only by a pass that completed, so onStatus signals a successful refresh.
            onStatus?.Invoke(this);

            return true;
        }

        /// <summary>Reads one inverter unit; returns null when it has no usable SunSpec inverter.</summary>
        SolarEdgeInverter sweepInverter(Support.SOLNOTECModbus m, byte unit, int index, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> created, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> changed)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverter unit {unit}");

            // The common block is read only once per unit. After that, each pass reads only the
            // telemetry block.
            SolarEdgeInverter inv = Inverters.FirstOrDefault(v => v.Unit == unit);

            if (inv == null)
            {
                // the SunSpec common block: "SunS" marker, manufacturer,
                // model, version and serial
                ushort[] b = m.ReadHolding(unit, 40000, 69);
                // A timeout is not treated as a wrong device: it returns null without setting
                // deviceError, and the unit is tried again on the next pass.
                if (b == null && m.lastException == 0)
                {
                    onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverter unit {unit} timeout {m.lastError}");
                    return null;
                }
                // An exception response or a missing marker is reported once through onError, and
                // deviceError then also stops Link from raising onInvalidIP.
                if (b == null || !isSunS(b))
                {
                    if (!deviceError) onError?.Invoke($"[{Address}] modbus [{ModbusPort}] is not a SunSpec device at unit [{unit}]");

                    deviceError = true;

                    return null;
                }

                // Example: with two units, the second unit in the list gets the name "Inverter 2";
                // with a single unit the name is just "Inverter".
                string suffix = Units.Count > 1 ? $" {index + 1}" : string.Empty;

                inv = new SolarEdgeInverter(this, unit, $"Inverter.{unit}", "Inverter" + suffix)
                {
                    onConsole = onConsole,
                    Manufacturer = Support.SOLNOTECModbus.text(b, 4, 16),
                    Model = Support.SOLNOTECModbus.text(b, 20, 16),
                    FirmwareVersion = Support.SOLNOTECModbus.text(b, 44, 8),
                    SerialNumber = Support.SOLNOTECModbus.text(b, 52, 16)
                };

                if (inv.Manufacturer == string.Empty)
                    inv.Manufacturer = cManufacturer;

                // The first unit's inverter supplies the identity of this instance, which ToString
                // and Name show.
                if (unit == Units[0])
                {
                    Model = inv.Model;
                    SerialNumber = inv.SerialNumber;
                    FirmwareVersion = inv.FirmwareVersion;
                    Name = ("SolarEdge " + inv.Model).Trim();
                }

                Inverters.Add(inv);
                created.Add(inv);
            }

            // the inverter model block follows the common block
            ushort[] c = m.ReadHolding(unit, 40069, 40);
            // The inverter is already in Inverters at this point, so a telemetry failure leaves it
            // registered but fails the pass when this is the first unit.
            if (c == null)
            {
                onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverter unit {unit} telemetry timeout {m.lastError}");
                return null;
            }

            // SunSpec inverter models 101 (single phase) to 103 (three phase)
            if (c[0] < 101 || c[0] > 103)
            {
                onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverter unit {unit} model [{c[0]}] is not an inverter model");
                return null;
            }

            // UpdateMeterProperties reports whether the values changed, and only changed inverters
            // are sent through onUpdate.
            if (inv.UpdateMeterProperties(c))
                changed.Add(inv);

            present.Add(inv);

            return inv;
        }

        /// <summary>
        /// Walks the up to three SunSpec meters the inverter serves after its
        /// own blocks. A consumption meter adds to house use, an
        /// export/import meter drives the grid sensors.
        /// </summary>
        void sweepInverterMeter(Support.SOLNOTECModbus m, byte unit, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> created, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> changed, ref double? gridImport, ref double? houseMeter)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverterMeter unit {unit}");

            ushort[] t, r;
            List<int> addrs;
            // When the unit has no cached list yet, this pass builds the candidate addresses and
            // stores the ones that answered. Later passes read only the cached list and never
            // change it.
            bool discover = !invMeterAddr.TryGetValue(unit, out addrs);
            if (discover)
            {
                addrs = new List<int>();
                int moved = 0;

                // an MPPT extension model (160) ahead of the meters shifts them
                t = m.ReadHolding(unit, 40121, 9);
                // Example: model 160 with t[8] == 3 moves the meters 70 registers later, with 2 it
                // moves them 50, and any other value leaves them where they are.
                if (t != null && t[0] == 0x00A0)
                    moved = t[8] == 3 ? 70 : t[8] == 2 ? 50 : 0;

                // With no shift the three slots start at 40121, 40295 and 40469, 174 registers
                // apart.
                for (int s = 0; s < 3; s++)
                    addrs.Add(40121 + moved + s * 174);
            }
            // Only used when this is a discovery pass; otherwise it is discarded.
            List<int> found = new List<int>();

            foreach (int addr in addrs)
            {
                // Integer division, so a shifted address still maps to its slot: 40121 + 70 gives
                // slot 0.
                int slot = (addr - 40121) / 174;
                r = m.ReadHolding(unit, addr, 67);
                // A timed-out address is kept for retry. An exception response or an unexpected
                // header drops the address from the discovery result.
                if (r == null && m.lastException == 0) { found.Add(addr); continue; }
                if (r == null || r[0] != 0x0001 || r[1] != 0x0041)
                    continue;

                string mfr = Support.SOLNOTECModbus.text(r, 34, 8);

                // the meter model block follows the meter's common block
                ushort[] g = m.ReadHolding(unit, addr + 67, 55);
                if (g == null && m.lastException == 0) { found.Add(addr); continue; }
                // The model id must lie within 201..204 and the second register must match the
                // expected value; otherwise the address is skipped and not kept.
                if (g == null || g[0] < 201 || g[0] > 204 || g[1] != 0x0069)
                    continue;

                found.Add(addr);

                // Power is a signed value with a scale factor. Positive readings go to GridExport
                // and negative ones to GridImport below.
                double? pwr = sf(g, 18, 22);
                // Both energy counters share the scale factor in g[54] and are converted to kWh by
                // the watt-hour overload of sf.
                double? exportKWh = sf(Support.SOLNOTECModbus.uint32(g, 38, false), g[54]);
                double? importKWh = sf(Support.SOLNOTECModbus.uint32(g, 46, false), g[54]);

                onConsole?.Invoke($"SOLNOTECSolarEdge.sweepInverterMeter unit {unit} slot [{slot + 1}] mfr [{mfr}] pwr [{pwr}] exp [{exportKWh}kWh] imp [{importKWh}kWh]");

                if (!pwr.HasValue) continue;

                // Meters matching this name are summed as consumption using absolute power, across
                // slots and units, so the house use sensor takes this total and ignores the
                // derived estimate.
                if (mfr.IndexOf("GSE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    houseMeter = houseMeter.GetValueOrDefault() + Math.Abs(pwr.Value);
                }
                else if (mfr.IndexOf("Landis+Gyr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    mfr.IndexOf("Manual", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the first grid meter with a power reading in a pass drives the grid
                    // sensors, because gridImport is shared across all units through ref.
                    if (GridImport == null || !gridImport.HasValue)
                    {
                        // Sign flip: a meter reading of -500 W becomes 500 W of import, and the
                        // GridImport sensor shows 500 while GridExport shows 0.
                        gridImport = -pwr.Value;

                        if (GridImport == null)
                        {
                            GridImport = newSensor("GridImport", "Grid Import");
                            GridExport = newSensor("GridExport", "Grid Export");

                            foreach (SolarEdgeSensor s in new[] { GridImport, GridExport })
                            {
                                s.powerMeter.hasPower = true;
                                s.powerMeter.hasEnergy = true;

                                created.Add(s);
                            }
                        }

                        if (GridImport.UpdateMeterProperties(Math.Max(0d, -pwr.Value), importKWh))
                            changed.Add(GridImport);

                        if (GridExport.UpdateMeterProperties(Math.Max(0d, pwr.Value), exportKWh))
                            changed.Add(GridExport);

                        present.Add(GridImport);
                        present.Add(GridExport);
                    }
                }
            }

            if (discover) invMeterAddr[unit] = found;
        }

        /// <summary>
        /// Probes the unit's battery blocks and reads temperature, voltage,
        /// current, power and charge level of each battery found. Addresses
        /// that fail three times or answer without a battery are forgotten.
        /// </summary>
        void sweepBatteries(Support.SOLNOTECModbus m, byte unit, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> created, List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> changed)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.sweepBatteries unit {unit}");

            List<int> addrs;
            // Discovery starts from a copy of batteryBases, so keeping the found list never
            // changes the shared static array.
            bool discover = !invBatAddr.TryGetValue(unit, out addrs);
            if (discover)
                addrs = new List<int>(batteryBases);

            List<int> found = new List<int>();

            // Battery numbering comes from the position of the base in batteryBases, so a battery
            // keeps its ID even when an earlier base has none.
            foreach (int b in addrs)
            {
                // Only probed while the battery is unknown. Once created, the battery skips
                // straight to the telemetry read.
                int index = Array.IndexOf(batteryBases, b);
                string id = $"Battery.{unit}.{index + 1}";

                SolarEdgeSensor battery = Batteries.FirstOrDefault(v => v.ID == id);

                if (battery == null)
                {
                    ushort[] x = m.ReadHolding(unit, b, 68);
                    if (x == null)
                    {
                        // Key that combines unit and base. Example: unit 2 and base 57600 give 2
                        // << 16 | 57600 = 188672; every base fits in the low 16 bits.
                        int key = unit << 16 | b;
                        int fails;
                        probeFails.TryGetValue(key, out fails);
                        probeFails[key] = ++fails;

                        // Only a timeout with fewer than three failures keeps the address for
                        // retry. An exception response drops it at once.
                        if (m.lastException != 0 || fails >= 3) continue;

                        found.Add(b);
                        continue;
                    }

                    // Read before the validity check, so that a block without a positive, finite
                    // rating is treated as no battery.
                    float rated = Support.SOLNOTECModbus.float32(x, 66, true);
                    string model = Support.SOLNOTECModbus.text(x, 16, 16);

                    // A first register of 0 or 0xFFFF, or a rating that is invalid or not
                    // positive, means the base answered with no battery there; the address is then
                    // left out of the found list.
                    if (x[0] == 0xFFFF || x[0] == 0 || !isValid(rated) || rated <= 0f)
                        continue;

                    // Example: two units, and a battery at the second base of the second unit,
                    // gives "Battery 2 #2". A single unit at the first base gives just "Battery".
                    string suffix = (Units.Count > 1 ? $" {Units.IndexOf(unit) + 1}" : string.Empty)
                        + (index > 0 ? $" #{index + 1}" : string.Empty);

                    battery = newSensor(id, "Battery" + suffix);
                    battery.Manufacturer = Support.SOLNOTECModbus.text(x, 0, 16);
                    battery.Model = model;
                    battery.FirmwareVersion = Support.SOLNOTECModbus.text(x, 32, 16);
                    battery.SerialNumber = Support.SOLNOTECModbus.text(x, 48, 16);
                    battery.hasBatteryLevel = true;
                    battery.hasTemperature = true;
                    battery.isCelsius = true;
                    battery.powerMeter.hasPower = true;
                    battery.powerMeter.hasVoltage = true;
                    battery.powerMeter.hasAmperage = true;

                    Batteries.Add(battery);
                    created.Add(battery);
                }

                // Known batteries are always kept, even when the telemetry read below fails.
                found.Add(b);

                // A failed telemetry read leaves the battery out of present, so its availability is
                // not restored on this pass.
                ushort[] a = m.ReadHolding(unit, b + 108, 28);
                if (a != null)
                {
                    present.Add(battery);

                    float temperature = Support.SOLNOTECModbus.float32(a, 0, true);
                    float voltage = Support.SOLNOTECModbus.float32(a, 4, true);
                    float current = Support.SOLNOTECModbus.float32(a, 6, true);
                    float power = Support.SOLNOTECModbus.float32(a, 8, true);
                    float level = Support.SOLNOTECModbus.float32(a, 24, true);

                    // a battery that is off reports stale electrical values
                    if (Support.SOLNOTECModbus.uint32(a, 26, true) == 0u)
                    {
                        current = 0f;
                        voltage = 0f;
                        power = 0f;
                    }

                    // validOrNaN turns unreadable floats into NaN, so a garbage register reaches
                    // the sensor as NaN rather than as a huge or infinite value.
                    if (battery.UpdateMeterProperties(validOrNaN(temperature), validOrNaN(voltage), validOrNaN(current), validOrNaN(power), validOrNaN(level)))
                        changed.Add(battery);
                }
            }

            // Written on every pass, so an address that is not a known battery and fails its third
            // probe leaves the cache; known batteries stay until Link clears it.
            invBatAddr[unit] = found;
        }

        // ---------------------------------------------------------- helpers --

        /// <summary>Signed value with scale factor; null when either is unimplemented.</summary>
        internal static double? sf(ushort[] b, int value, int scale)
        {
            // 0x8000 in either the value or the scale register means the value is not implemented,
            // which gives null. The value and the scale are reinterpreted as signed before
            // SOLNOTECModbus.scaled applies them.
            if (b[value] == 0x8000 || b[scale] == 0x8000) return null;

            return Support.SOLNOTECModbus.scaled((short)b[value], (short)b[scale]);
        }

        /// <summary>Unsigned value with scale factor; null when either is unimplemented.</summary>
        internal static double? usf(ushort[] b, int value, int scale)
        {
            // Unlike sf, the unsigned value uses 0xFFFF as its unimplemented marker and is passed
            // on without reinterpretation; the scale is still signed.
            if (b[value] == 0xFFFF || b[scale] == 0x8000) return null;

            return Support.SOLNOTECModbus.scaled(b[value], (short)b[scale]);
        }

        /// <summary>
        /// Rejects NaN, both infinities and any magnitude of 1e30 or more.
        /// </summary>
        static bool isValid(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) < 1e30f;
        }

        /// <summary>
        /// Maps anything isValid rejects to NaN and passes valid values through unchanged.
        /// </summary>
        static float validOrNaN(float f)
        {
            if (!isValid(f)) return float.NaN;

            return f;
        }

        /// <summary>Watt-hour accumulator with scale factor, in kWh.</summary>
        static double? sf(uint wh, ushort scale)
        {
            // A counter of uint.MaxValue or a scale of 0x8000 counts as not implemented.
            if (wh == uint.MaxValue || scale == 0x8000) return null;

            // The scale is a signed power of ten. Example: wh 123456 with scale 0 gives 123.456,
            // rounded to 123.46 kWh; with scale 1 it gives 1234.56.
            return Math.Round(wh * Math.Pow(10d, (short)scale) / 1000d, 2);
        }

        /// <summary>
        /// Needs at least two registers; checks the first two against the marker values.
        /// </summary>
        static bool isSunS(ushort[] r)
        {
            return r.Length >= 2 && r[0] == 0x5375 && r[1] == 0x6E53;
        }

        /// <summary>
        /// Enumerates lazily in a fixed order: inverters, the grid pair, house use, then batteries.
        /// Callers that change state while walking it should take a snapshot first.
        /// </summary>
        IEnumerable<SolarEdgeSensor> sensors()
        {
            foreach (SolarEdgeInverter inv in Inverters)
                yield return inv;

            if (GridImport != null) yield return GridImport;
            if (GridExport != null) yield return GridExport;
            if (HouseUse != null) yield return HouseUse;

            foreach (SolarEdgeSensor b in Batteries)
                yield return b;
        }

        /// <summary>
        /// Sets every sensor's availability at once. Used on the third consecutive failed poll and
        /// on Dispose; recovery happens sensor by sensor in poll_data instead.
        /// </summary>
        void deviceLink(bool available)
        {
            onConsole?.Invoke($"SOLNOTECSolarEdge.deviceLink {available}");

            // ToList takes a snapshot, so event handlers run from the loop cannot disturb the
            // enumeration of the lists behind sensors().
            foreach (SolarEdgeSensor s in sensors().ToList())
            {
                // Sensors already in the requested state are skipped, so repeated calls raise no
                // duplicate events.
                if (s.isAvailable != available)
                {
                    s.isAvailable = available;

                    // Before the first successful pass nothing has been presented through onAdd,
                    // so only the flag changes and no onUpdate is raised.
                    if (isLinked) onUpdate?.Invoke(s);
                }
            }
        }
    }
}
