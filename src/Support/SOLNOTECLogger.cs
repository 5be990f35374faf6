using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Hands each logged message to displayMessage while started; drops it otherwise.
	/// </summary>
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;

		private volatile bool m_Started;

		public void Start() { m_Started = true; }

		public void Stop() { m_Started = false; }

		public void Log(string message)
		{
			if(m_Started) displayMessage?.Invoke(message);
		}
	}
}
