/*
 * Holds a sensor device's readings, where each reading's setter also raises a matching Reported
 * flag. Nothing in these classes sets a Reported flag back to false, so a reader can tell a value
 * never set from one set to zero or null. The has... flags are separate settable bools that no
 * setter touches, and the host's describe reads only the Reported flags.
 */
namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device that reports readings: a power meter, a temperature and a battery level. Each
	/// reading's ...Reported turns true once a value has been set.
	/// </summary>
	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		/// <summary>
		/// Getter-only and created with the device, so it is never null; callers change its values
		/// rather than replace it.
		/// </summary>
		public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();

		public bool hasTemperature { get; set; }
		public bool isCelsius { get; set; }

		private double m_Temperature;
		/// <summary>
		/// Starts at 0.0 with temperatureReported false; any assignment, even of 0, turns the flag
		/// true.
		/// </summary>
		public double temperature { get { return m_Temperature; } set { m_Temperature = value; temperatureReported = true; } }
		public bool temperatureReported { get; private set; }

		public bool hasBatteryLevel { get; set; }

		private long m_BatteryLevel;
		/// <summary>
		/// A long, unlike the double readings, so a level such as 87 is stored as a whole number.
		/// </summary>
		public long batteryLevel { get { return m_BatteryLevel; } set { m_BatteryLevel = value; batteryLevelReported = true; } }
		public bool batteryLevelReported { get; private set; }
	}

	public class SOLNOTECPowerMeter
	{
		/// <summary>
		/// These flags are not tied to the values below: setting power leaves hasPower as it was.
		/// </summary>
		public bool hasPower { get; set; }
		public bool hasEnergy { get; set; }
		public bool hasVoltage { get; set; }
		public bool hasAmperage { get; set; }
		public bool hasFrequency { get; set; }

		private double? m_Power;
		/// <summary>
		/// Being double?, assigning null still sets powerReported, so describe then prints " W"
		/// with no number before it.
		/// </summary>
		public double? power { get { return m_Power; } set { m_Power = value; powerReported = true; } }
		public bool powerReported { get; private set; }

		private double? m_Energy;
		public double? energy { get { return m_Energy; } set { m_Energy = value; energyReported = true; } }
		public bool energyReported { get; private set; }

		private double? m_Voltage;
		public double? voltage { get { return m_Voltage; } set { m_Voltage = value; voltageReported = true; } }
		public bool voltageReported { get; private set; }

		private double? m_Amperage;
		public double? amperage { get { return m_Amperage; } set { m_Amperage = value; amperageReported = true; } }
		public bool amperageReported { get; private set; }

		private double? m_Frequency;
		public double? frequency { get { return m_Frequency; } set { m_Frequency = value; frequencyReported = true; } }
		public bool frequencyReported { get; private set; }
	}
}
