using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
	/// <summary>
	/// A helper class for parsing SOLNOTEC ControlSystemVersion.
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;
		public static Action<string , Exception> onException;

		/*
		 * Locals
		 */
		private const int kRetryLimit    = 3;
		private const int kRetryTimeInMS = 60000;

		private static readonly object m_oLock = new object();

		private static string m_Version = string.Empty;

		private static int    m_Major   = 0;
		private static int    m_Minor   = 0;

		private static int    m_Count   = 0;

		private static int    m_LastTry = 0;

		/*
		 * Methods
		 */
		/// <summary>
		/// Returns the full translated version string.
		/// </summary>
		/// <returns>String version of the controller. Empty if not retrieved.</returns>
		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version");

			lock(m_oLock)
			{
				TranslateVersion();

				return m_Version;
			}
		}

		/// <summary>
		/// Detects that the controller firmware is at least at a major and minor version.
		/// </summary>
		/// <param name="major">The major version to test against</param>
		/// <param name="minor">The minor version to test against</param>
		/// <param name="unknown">Optional default response</param>
		/// <returns>True if at least the version specified. Default value if can't determine, otherwise false.</returns>
		public static bool atLeast(int major , int minor , bool unknown = false)
		{
			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.atLeast Major: {0} Minor: {1}" , major , minor));

			lock(m_oLock) 
			{
				TranslateVersion();

				if(m_Version == string.Empty) return unknown;
				return ((m_Major > major) == true) || ((m_Major == major) && ((m_Minor >= minor) == true));
			}
		}

		private static void TranslateVersion()
		{
			if(m_Version != string.Empty) return;
			if((m_Count >= kRetryLimit) && ((Environment.TickCount - m_LastTry) < kRetryTimeInMS)) return;

			m_Count++;
			m_LastTry = Environment.TickCount;

			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.TranslateVersion Try #{0}" , m_Count));

			try
			{
				string output = string.Empty;
				bool   result = Crestron.SimplSharp.CrestronConsole.SendControlSystemCommand("ver" , ref output);

				var match = ParseCSVersion(output);

				onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.TranslateVersion Result: {0} Match: {1}" , result , match.Success));

				if(match.Success == false) return;

				// Update Version
				m_Major = Int32.Parse(match.Groups[2].Value);
				m_Minor = Int32.Parse(match.Groups[3].Value);

				m_Version = match.Groups[1].Value;
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECHomeVersion.TranslateVersion" , ex); }
		}

		private static Match ParseCSVersion(string console)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.ParseCSVersion");

			Match csm = Match.Empty;

			foreach(string nic in new string [] { "nic3" , "nic2" })
			{
				csm = Regex.Match(console ?? string.Empty , Regex.Escape(nic) + @".*Version:((\d+)\.(\d+)[\d\.]*)");
				if (csm.Success == true) break;
			}

			return csm;
		}
	}
}
