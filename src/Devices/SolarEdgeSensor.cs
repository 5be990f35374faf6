/*
 * Wraps a SOLNOTECSensorDevice for a device behind a SOLNOTECSolarEdge controller, copying the
 * controller's address and marking the device read-only. Two UpdateMeterProperties overloads write
 * new readings into the device and meter properties and return whether any of them changed; the
 * second routes power through the first. lastSeen moves forward only when a reading actually
 * changed.
 */
using System;

namespace SOLNOTEC.Devices
{
	public class SolarEdgeSensor : BaseClass.SOLNOTECSensorDevice
	{
		/*
		 * Properties
		 */
		private SOLNOTECSolarEdge m_Controller;
		public SOLNOTECSolarEdge Controller { get { return m_Controller; } }
			private void setController(SOLNOTECSolarEdge value) { m_Controller = value; }

		/*
		 * Constructor
		 */
		public SolarEdgeSensor(SOLNOTECSolarEdge controller, string id, string name)
		{
			this.setController(controller);

			this.ID   = id;
			this.Name = name;

			// Set locals
			this.Address       = controller.Address;
			this.Manufacturer  = SOLNOTECSolarEdge.cManufacturer;
			this.hasTransition = false;

			this.isReadOnly    = true;
		}

		/*
		 * Methods - Internal actions
		 */
		internal bool UpdateMeterProperties(double power, double? energy)
		{
			onConsole?.Invoke(string.Format("SolarEdgeSensor.UpdateMeterProperties {0} Power: {1} Energy: {2}", this.ID, power, energy));

			// Power is always written, but energy is written only when supplied, so passing null
			// leaves the stored energy unchanged.
			bool modified = (this.powerMeter.powerReported == false) || (this.powerMeter.power != power);
			this.powerMeter.power = power;

			if(energy != null)
			{
				modified |= (this.powerMeter.energyReported == false) || (this.powerMeter.energy != energy.Value);
				this.powerMeter.energy = energy.Value;
			}

			if(modified == true) lastSeen = DateTime.Now;

			return modified;
		}

		/// <summary>
		/// A NaN argument means there is no reading for that quantity, and the matching property is
		/// left unchanged.
		/// </summary>
		internal bool UpdateMeterProperties(float temperature, float voltage, float amperage, float power, float level)
		{
			onConsole?.Invoke(string.Format("SolarEdgeSensor.UpdateMeterProperties {0} Table: {1} Power: {2} Temperature: {3} Voltage: {4} Amperage: {5}", this.ID, level, power, voltage, amperage, temperature));

			bool modified = false;

			/*
			 * Apply to device properties
			 */
			if (!float.IsNaN(level))
			{
				// The level is clamped to 0..100 and then rounded to even on a midpoint: 104.6
				// gives 100, and 42.5 gives 42.
				var meterLevel = (long)Math.Round(Math.Max(0, Math.Min(100, level)));
				modified |= (this.batteryLevelReported == false) || (this.batteryLevel != meterLevel);
				this.batteryLevel = meterLevel;
			}

			if(!float.IsNaN(power))
			{
				// Power goes through the first overload with null energy, which refreshes lastSeen
				// on its own change; its result is folded into this method's flag.
				modified |= UpdateMeterProperties(Math.Round(power), null);
			}

			/*
			 * Apply to meter properties
			 */
			if (!float.IsNaN(voltage))
			{
				var meterVoltage = Math.Round(voltage, 1);
				modified |= (this.powerMeter.voltageReported == false) || (this.powerMeter.voltage != meterVoltage);
				this.powerMeter.voltage = meterVoltage;
			}

			if (!float.IsNaN(amperage))
			{
				// Amperage is rounded to one decimal here, while the inverter's register path
				// rounds it to two.
				var meterAmperage = Math.Round(amperage, 1);
				modified |= (this.powerMeter.amperageReported == false) || (this.powerMeter.amperage != meterAmperage);
				this.powerMeter.amperage = meterAmperage;
			}

			if (!float.IsNaN(temperature))
			{
				var meterTemperature = Math.Round(temperature, 1);
				modified |= (this.temperatureReported == false) || (this.temperature != meterTemperature);
				this.temperature = meterTemperature;
			}

			if(modified == true) lastSeen = DateTime.Now;

			return modified;
		}
	}
}
