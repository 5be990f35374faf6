/*
 * Exercises the license folder helpers and the debug switch against the real folder locations. The
 * constructor records the highest missing folder on the debug path, and Dispose removes it again.
 * Flags written during a test are deleted in finally blocks, so a failing assertion leaves no
 * development or debug flag behind.
 */
using System;
using System.IO;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Uses the processor's own folders, and removes what it made of them.</summary>
    public class LicensePathTests : IDisposable
    {
        readonly string made;

        /// <summary>
        /// Walks up from the debug folder while each folder is missing. With only A existing under
        /// a debug path A/B/C, made ends as A/B. If the debug folder already exists, made stays
        /// null and nothing is deleted.
        /// </summary>
        public LicensePathTests()
        {
            for (string d = SOLNOTECLicensePaths.cDebug; !Directory.Exists(d); d = Path.GetDirectoryName(d))
                made = d;
        }

        public void Dispose()
        {
            if (made != null && Directory.Exists(made)) Directory.Delete(made, true);
        }

        [Fact]
        public void EnsureDirs_makes_the_folders_and_the_development_flag_is_read()
        {
            SOLNOTECLicenseFiles.ensureDirs();

            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cExtensions));
            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cDebug));
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());

            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            try { Assert.True(SOLNOTECLicenseFiles.isDevelopment()); }
            finally { SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment); }
        }

        [Fact]
        public void DebugSwitch_turns_on_when_the_ALL_flag_appears()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Captures console output in a synchronized writer, so log lines written from any
            // thread land in one buffer that the assertions below read.
            Console.SetOut(TextWriter.Synchronized(output));

            try
            {
                using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "SOLNOTEC", false))
                {
                    bool? changed = null;
                    debug.onChanged = on => changed = on;
                    debug.Start();

                    debug.Log("before");
                    Assert.False(debug.isOn);
                    Assert.Equal("1.0.0.0", debug.driverVersion);

                    SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
                    // The change is awaited by polling for up to about ten seconds, rather than
                    // checking isOn straight after the flag is written.
                    Device.WaitFor(() => changed == true);
                    Assert.True(debug.isOn);

                    debug.Log("after");
                    Assert.DoesNotContain("before", output.ToString());
                    Assert.Contains("SOLNOTEC after", output.ToString());
                    Assert.Contains("SOLNOTEC 1.0.0.0. Debug driver logging enabled", output.ToString());
                }
            }
            finally
            {
                // The real console is restored before the flag is removed, even when an assertion
                // has failed.
                Console.SetOut(console);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            }
        }
    }
}
