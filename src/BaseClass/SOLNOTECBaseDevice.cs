/*
 * Holds a reported device's identity and state as plain settable properties, with every string
 * property starting as an empty string, so readers such as the host's describe get "" rather than
 * null unless null is assigned.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device that a platform reports to the host.
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		public Action<string> onConsole;

		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;

		public bool isAvailable { get; set; }
		public bool isReadOnly { get; set; }
		public bool hasTransition { get; set; }
		public bool isOn { get; set; }

		/// <summary>
		/// Stays at DateTime.MinValue, the default for the type, until something assigns it.
		/// </summary>
		public DateTime lastSeen { get; set; }
	}
}
