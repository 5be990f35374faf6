using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// Base of a driver platform: the identity of the device it links to, its link state, the
	/// polling interval and the events through which it hands devices to the host.
	/// </summary>
	public abstract class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string , Exception> onException;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onBegin;
		public Action onEnd;
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;

		public string Address { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;

		public bool isLinked { get; set; }
		public bool isOnline { get; set; }

		// seconds between two polls
		public int pollingSeconds { get; set; } = 30;

		public virtual void Dispose()
		{
		}
	}
}
