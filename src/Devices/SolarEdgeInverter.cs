/*
 * Decodes one block of inverter Modbus registers into readings on a SolarEdgeSensor. The
 * constructor declares which meter values the inverter reports. UpdateMeterProperties turns a
 * register array into current, voltage, frequency, temperature, AC power, lifetime energy and
 * status. Scaled values are read by passing a value offset and a scale offset to SOLNOTECSolarEdge
 * helpers, then rounded before being compared with the stored value. The method returns whether
 * any compared reading changed, so the caller can decide whether to publish an update.
 */
using System;

namespace SOLNOTEC.Devices
{
	public class SolarEdgeInverter : SolarEdgeSensor
	{
		/*
		 * Properties
		 */
		private byte m_Unit;
		public byte Unit	{	get	{ return m_Unit;	} }
			private void setUnit(byte v)	{	m_Unit = v;	}

		// Persistent values
		private double? m_AcPower;
		public double? AcPower	{	get	{ return m_AcPower;	} }
			private void setAcPower(double? value) {  m_AcPower = value; }

		private double? m_LifetimeKWh;
		public double? LifetimeKWh	{	get	{ return m_LifetimeKWh;	} }
			private void setLifetimeKWh(double? value) {  m_LifetimeKWh = value; }

		private int m_Status;
		public int Status	{	get	{ return m_Status;	} }
			private void setStatus(int value) {  m_Status = value;  }

		/// <summary>
		/// Maps the raw status register to text; any value outside 1 to 8, including the initial 0,
		/// gives an empty string.
		/// </summary>
		public string StatusText
		{
			get
			{
				switch (Status)
				{
					case 1: return "Off";
					case 2: return "Sleeping (auto-shutdown) - Night Mode";
					case 3: return "Grid Monitoring / Wake-up";
					case 4: return "Inverter is ON and producing power";
					case 5: return "Production (curtailed)";
					case 6: return "Shutting down";
					case 7: return "Fault";
					case 8: return "Maintenance/Setup";
				}
				return string.Empty;
			}
		}

		/*
		 * Constructor
		 */
		public SolarEdgeInverter(SOLNOTECSolarEdge controller, byte unit, string id, string name)
		: base(controller, id, name)
		{
			// The inverter reports temperature in Celsius and all five power-meter quantities; the
			// base constructor has already copied the controller's address and made the device
			// read-only.
			setUnit(unit);

			this.hasTemperature   = true;
			this.isCelsius        = true;
			this.powerMeter.hasPower     = true;
			this.powerMeter.hasEnergy    = true;
			this.powerMeter.hasVoltage   = true;
			this.powerMeter.hasAmperage  = true;
			this.powerMeter.hasFrequency = true;
		}
		
		/*
		 * Methods - Internal Actions
		 */
		internal bool UpdateMeterProperties(ushort[] registers)
		{
			onConsole?.Invoke("SolarEdgeInverter.UpdateMeterProperties " + this.ID);

			bool modified = false;

			// Offsets count from registers[0], the first register of the block, so the array must
			// reach at least index 38.
			const ushort kRegSunSpecCurrent          = 2;
			const ushort kRegSunSpecCurrentScale     = 6;

			const ushort kRegSunSpecLineVoltage      = 7;
			const ushort kRegSunSpecPhaseVoltage     = 10;
			const ushort kRegSunSpecVoltageScale     = 13;

			const ushort kRegSunSpecPower            = 14;
			const ushort kRegSunSpecPowerScale       = 15;

			const ushort kRegSunSpecFrequency        = 16;
			const ushort kRegSunSpecFrequencyScale   = 17;

			const ushort kRegSunSpecEnergy           = 24;
			const ushort kRegSunSpecEnergyScale      = 26;

			const ushort kRegSunSpecTemperature      = 34;
			const ushort kRegSunSpecTemperatureScale = 37;

			const ushort kRegSunSpecState = 38;

			var   blockType   = registers[0];

			var amperage      = SOLNOTECSolarEdge.usf(registers, kRegSunSpecCurrent, kRegSunSpecCurrentScale);
			// When registers[0] is 101 the phase-voltage register is not read at all, and a phase
			// voltage of zero also falls back to the line-voltage register.
			var phaseVoltage  = 
				(blockType != 101) ? SOLNOTECSolarEdge.usf(registers, kRegSunSpecPhaseVoltage, kRegSunSpecVoltageScale)
				                   : (double?)null;
			double? voltage = (phaseVoltage.HasValue && (0 != phaseVoltage.Value)) ? phaseVoltage 
			                                         : SOLNOTECSolarEdge.usf(registers, kRegSunSpecLineVoltage, kRegSunSpecVoltageScale);

			var acPower       = SOLNOTECSolarEdge.sf(registers, kRegSunSpecPower,  kRegSunSpecPowerScale);
			var frequency     = SOLNOTECSolarEdge.usf(registers, kRegSunSpecFrequency, kRegSunSpecFrequencyScale);
			// Energy is a 32-bit count spanning registers 24 and 25, with its own signed scale at
			// 26, so the count and the scale are read separately here instead of through the
			// scaled helpers.
			var energyTotal   = SOLNOTEC.Support.SOLNOTECModbus.uint32(registers, kRegSunSpecEnergy, false);
			var energyScale   = (short)registers[kRegSunSpecEnergyScale];

			var temperature   = SOLNOTECSolarEdge.sf(registers, kRegSunSpecTemperature, kRegSunSpecTemperatureScale);

			var status        = registers[kRegSunSpecState];

			/*
			 * Unpack
			 */
			setAcPower((acPower.HasValue) ? Math.Round(acPower.Value) : (double?)null );
			// Zero, UInt32.MaxValue and a scale of short.MinValue are treated as no reading, and
			// the last LifetimeKWh stays in place. Otherwise the count is multiplied by ten to the
			// power of the scale and divided by 1000: 1234567 with scale 0 gives 1234.57, and with
			// scale -1 it gives 123.46.
			if((energyTotal != 0) && (energyTotal != UInt32.MaxValue) && (energyScale != short.MinValue))
			{
				setLifetimeKWh(Math.Round(energyTotal * Math.Pow(10, energyScale) / 1000, 2));
			}

			/*
			 * Apply to meter properties
			 */
			if(amperage != null)
			{
				double meterAmperage = Math.Round(amperage.Value , 2);
				// A reading counts as a change when its rounded value differs from the stored one
				// or when the meter's reported flag is still false; absent readings leave both the
				// value and the flag alone.
				modified |= (this.powerMeter.amperageReported == false) || (this.powerMeter.amperage != meterAmperage);
				this.powerMeter.amperage = meterAmperage;
			}

			if(voltage != null)
			{
				double meterVoltage = Math.Round(voltage.Value , 1);
				modified |= (this.powerMeter.voltageReported == false) || (this.powerMeter.voltage != meterVoltage);
				this.powerMeter.voltage = meterVoltage;
			}

			if(frequency != null)
			{
				double meterFrequency = Math.Round(frequency.Value , 2);
				modified |= (this.powerMeter.frequencyReported == false) || (this.powerMeter.frequency != meterFrequency);
				this.powerMeter.frequency = meterFrequency;
			}

			if(temperature != null)
			{
				double meterTemperature = Math.Round(temperature.Value , 1);
				modified |= (this.temperatureReported == false) || (this.temperature != meterTemperature);
				this.temperature = meterTemperature;
			}

			// Status takes part in the change test, but AcPower and LifetimeKWh do not; isOn is
			// then set only for statuses 4 and 5, the two producing states in StatusText.
			modified |= (this.Status != status);
			setStatus(status);

			/*
			 * is device on - whatever that might mean
			 */
			this.isOn = (status == 4 || status == 5);

			return modified;
		}
	}
}
