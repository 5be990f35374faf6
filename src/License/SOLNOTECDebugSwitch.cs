/*
 * Decides whether debug logging is on for one module and starts the logger when it turns on.
 * Logging is on while any of four inputs holds: the atStart argument, the alsoOn callback, a flag
 * file named after the assembly in the debug folder, or the shared ALL flag file there. The
 * constructor only applies atStart. Start must be called to create the file flags and, when alsoOn
 * is set, a poll that rechecks it. Every input change funnels into one recompute that prints the
 * new state and raises onChanged only when the result differs.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string , Exception> onException;
		public Action<string> onConsole;
		/// <summary>
		/// Optional extra condition; it must be assigned before Start, because Start creates the
		/// poll only when it is non-null.
		/// </summary>
		public Func<bool> alsoOn;

		private readonly object m_oLock = new object();

		private SOLNOTEC.Support.SOLNOTECLogger m_Logger = new SOLNOTEC.Support.SOLNOTECLogger();
		public SOLNOTEC.Support.SOLNOTECLogger Logger { get { return m_Logger; } }
			private void setLogger(SOLNOTEC.Support.SOLNOTECLogger v) { m_Logger = v; }

		private bool m_IsOn;
		public bool isOn { get { return m_IsOn; } }
			private void setIsOn(bool v) { m_IsOn = v; }

		private bool m_AtStart;
		private Assembly m_Assembly;

		private string m_DriverVersion = "0.0.0";
		public string driverVersion { get { return m_DriverVersion; } }
			private void setDriverVersion(string v) { m_DriverVersion = v;  }

		private string m_Module;

		private SOLNOTEC.Support.SOLNOTECFileFlag m_TempFlag;
		private SOLNOTEC.Support.SOLNOTECFileFlag m_GlobalFlag;

		private SOLNOTEC.Support.SOLNOTECPolling  m_AlsoOnPolling;
		private bool                      m_AlsoOn    = false;

		private bool                      m_LocallyDisposed = false;

		/*
		 * Constructor
		 */
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			m_Assembly = assembly;
			m_Module   = module;
			m_AtStart  = atStart;

			setIsOn(atStart);
			if(isOn == true) StartLogger();
		}

		/*
		 * Destructor
		 */
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");

			// Set before the flags and the poll are disposed, so callbacks that still fire return
			// early.
			m_LocallyDisposed = true;

			m_AlsoOnPolling?.Dispose();

			// Deconstruct
			m_TempFlag?.Dispose();
			m_GlobalFlag?.Dispose();
			Logger?.Stop();
		}

		/*
		 * Methods
		 */
		public void Start()
		{
			var asm = m_Assembly.GetName().Name;

			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(m_Assembly));
			// Falls back to "0.0.0" when no version attribute is found in the assembly's embedded
			// source.
			if (driverVersion == string.Empty) setDriverVersion("0.0.0");

			onConsole?.Invoke("SOLNOTECDebugSwitch.Start - For assembly " + asm);

			if(m_AtStart == true) { Crestron.SimplSharp.CrestronConsole.PrintLine(m_Module + " " + driverVersion + ". Debug driver logging enabled."); }

			/*
			 * Track tempory and global debug files
			 */
			m_TempFlag   = new SOLNOTEC.Support.SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug    , asm);
			m_GlobalFlag = new SOLNOTEC.Support.SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug    , SOLNOTECLicensePaths.cAll);

			foreach(var cff in new SOLNOTEC.Support.SOLNOTECFileFlag [] { m_TempFlag , m_GlobalFlag })
			{
				cff.onException = (x , y) => FileFlag_onException(x , y);
				cff.onChanged   = (x) => DebugSwitch_onChanged(x);

				cff.Start();
			}

			/*
			 * Track alsoOn Logical
			 */
			if(this.alsoOn == null) return;

			m_AlsoOnPolling              = new SOLNOTEC.Support.SOLNOTECPolling();
			m_AlsoOnPolling.lowPriority  = false;
			m_AlsoOnPolling.onException  = (x , y) => DebugSwitch_onException(x , y);
			m_AlsoOnPolling.onTimedout = () => CheckAlsoOnLogical();
			// Polls alsoOn with an interval of 30 in SOLNOTECPolling's units, then checks once
			// right away so a true value takes effect without waiting for the first tick.
			m_AlsoOnPolling.Start(30);

			// Reflect any current state
			CheckAlsoOnLogical();
		}

		private void CheckAlsoOnLogical()
		{
			if(m_LocallyDisposed) return;

			bool newValue = false;
			// A callback that throws, or is missing, counts as false.
			try	{	newValue = this.alsoOn?.Invoke() ?? false;	}
			catch(Exception ex) { onException?.Invoke("SOLNOTECDebugSwitch.CheckAlsoOnLogical" , ex); }

			if(newValue == m_AlsoOn) return;

			m_AlsoOn = newValue;

			DebugSwitch_onChanged();
		}
		
		public void Log(string message)
		{
			Logger.Log(message);
		}

		/*
		 * Actions
		 */
		private void DebugSwitch_onChanged()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.DebugSwitch_onChanged");

			if(m_LocallyDisposed) return;

			bool localIsOn;
			// The lock keeps concurrent flag and poll callbacks from both printing or both
			// starting the logger for a single change; onChanged is raised after it is released.
			lock(m_oLock)
			{
				// When atStart was true the result stays on, whatever the other inputs do.
				localIsOn = ((m_AtStart == true) || (m_AlsoOn == true) || (m_TempFlag?.isSet == true) || (m_GlobalFlag?.isSet == true)) ;
				if(localIsOn == isOn) return;

				Crestron.SimplSharp.CrestronConsole.PrintLine(m_Module + " " + driverVersion + ". Debug driver logging " + ((localIsOn == true) ? "enabled" : "disabled"));

				setIsOn(localIsOn);

				if(localIsOn == true) StartLogger();
			}

			onChanged?.Invoke(localIsOn);
		}

		private void StartLogger()
		{
			Logger.Start();

			// Attaches console output only when no handler is present, so repeated starts keep the
			// existing one.
			if(Logger.displayMessage == null) Logger.displayMessage = (x) => DebugSwitch_displayMessage(x);
		}

		private void FileFlag_onException(string where , Exception ex)
		{
			onException?.Invoke(where , ex);
		}
		private void DebugSwitch_onChanged(bool value)
		{
			DebugSwitch_onChanged();
		}

		private void DebugSwitch_onException(string caller , Exception ex)
		{
			onException?.Invoke(caller , ex);
		}

		private void DebugSwitch_displayMessage(string s)
		{
			Crestron.SimplSharp.CrestronConsole.PrintLine(m_Module + " " + s);
		}
	}
}
