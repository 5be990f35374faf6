using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A flag that is set while a file exists. Start looks at once and then every second, and
	/// raises onChanged at each change.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string , Exception> onException;

		private readonly string m_Folder;
		private readonly string m_Name;

		private SOLNOTECPolling m_Polling;

		private bool m_IsSet;
		public bool isSet { get { return m_IsSet; } }

		public SOLNOTECFileFlag(string folder , string name)
		{
			m_Folder = folder;
			m_Name   = name;
		}

		public void Start()
		{
			Check();

			m_Polling = new SOLNOTECPolling();
			m_Polling.onException = (x , y) => onException?.Invoke(x , y);
			m_Polling.onTimedout  = () => Check();
			m_Polling.Start(1);
		}

		public void Dispose()
		{
			m_Polling?.Dispose();
		}

		private void Check()
		{
			bool now;
			try { now = SOLNOTECFile.Exists(m_Folder , m_Name); }
			catch(Exception ex) { onException?.Invoke("SOLNOTECFileFlag.Check" , ex); return; }

			if(now == m_IsSet) return;

			m_IsSet = now;
			onChanged?.Invoke(now);
		}
	}
}
