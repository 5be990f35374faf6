/*
 * Pins down the license naming and key rules: how entry, free, site and bundle names are built and
 * parsed back, and which keys a file name accepts. It also covers how flags in a folder are
 * written, listed, matched and removed, how the machine key varies with library name and MAC
 * address, and how the processor version is read from the environment.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void Entry_names_are_built_and_read_back()
        {
            // The key is trimmed and upper-cased, the id loses characters such as '-' and '!', and
            // v1.2b is cut to 1.2, giving KEY~SKU~id~version~bundle.
            string entry = SOLNOTECLicenseFiles.entryName("SKU1", " ab-12 ", "id-7!", "v1.2b", "SOLNOTEC");
            Assert.Equal("AB-12~SKU1~id7~1.2~SOLNOTEC", entry);

            SkuKey sk = SOLNOTECLicenseFiles.parse(entry);
            Assert.Equal(("SKU1", "AB-12", "id7", "1.2", "SOLNOTEC", true), (sk.sku, sk.key, sk.id, sk.version, sk.bundle, sk.isEntry));
            Assert.False(SOLNOTECLicenseFiles.isFree(sk));

            // an unknown bundle is left out, and a name with no key reads back with none
            Assert.Equal("NO-KEY~SKU1~id~1", SOLNOTECLicenseFiles.entryName("SKU1", "", "id", "1", "OTHER"));
            Assert.Equal("", SOLNOTECLicenseFiles.parse("NO-KEY~SKU1").key);

            string free = SOLNOTECLicenseFiles.freeName("SKU2", "x");
            Assert.Equal("FREE~SKU2~x", free);
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(free)));

            Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("ab"));
            Assert.Equal("AB~SOLNOTEC.SOLNOTEC.SOLNOTEC", SOLNOTECLicenseFiles.bundleName("SOLNOTEC", "ab"));
            Assert.Equal("SOLNOTEC", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.SOLNOTEC"));

            // A bare FREE parses as a sku, not an entry, so isFree needs the FREE key part of a
            // parsed entry rather than the word alone.
            SkuKey plain = SOLNOTECLicenseFiles.parse("FREE");
            Assert.Equal(("FREE", false), (plain.sku, plain.isEntry));
            Assert.False(SOLNOTECLicenseFiles.isFree(plain));
        }

        [Fact]
        public void FileKey_takes_hex_keys_only()
        {
            // A blank key becomes NO-KEY, and a non-hex letter such as G or a 65-character key
            // gives INVALID-KEY. 64 lower-case hex digits are accepted and upper-cased.
            Assert.Equal("NO-KEY", SOLNOTECLicenseFiles.fileKey("  "));
            Assert.Equal("INVALID-KEY", SOLNOTECLicenseFiles.fileKey("ABCG"));
            Assert.Equal("INVALID-KEY", SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            Assert.Equal(new string('A', 64), SOLNOTECLicenseFiles.fileKey(new string('a', 64)));
        }

        [Fact]
        public void Flags_are_written_listed_found_and_deleted()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                string entry = SOLNOTECLicenseFiles.entryName("SKU1", "AB");
                SOLNOTECLicenseFiles.writeFlag(folder, entry);
                // Writing the same flag twice still lists SKU1 only once.
                SOLNOTECLicenseFiles.writeFlag(folder, entry);
                SOLNOTECLicenseFiles.writeFlag(folder, "SKU2");

                Assert.Equal(new[] { "SKU1", "SKU2" }, SOLNOTECLicenseFiles.list(folder).Select(k => k.sku).OrderBy(s => s));
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "SKU2"));
                Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "SKU3"));

                // An ALL flag makes flagExists true for any sku, even one with no flag of its own,
                // until ALL is deleted.
                SOLNOTECLicenseFiles.writeFlag(folder, "ALL");
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "SKU3"));

                SOLNOTECLicenseFiles.delete(folder, "ALL");
                Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "SKU3"));

                SOLNOTECLicenseFiles.clearFolder(folder);
                Assert.Empty(SOLNOTECLicenseFiles.list(folder));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void GetKey_is_seven_hex_groups_from_the_dll_and_the_mac()
        {
            string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.dll", "00:11:22:33:44:55");

            // The key is seven upper-case groups of four hex digits. The library name is matched
            // without regard to case, while a different name or a different MAC address gives a
            // different key.
            Assert.Matches(new Regex("^([0-9A-F]{4}-){6}[0-9A-F]{4}$"), key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.DLL", "00:11:22:33:44:55"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("OTHER.dll", "00:11:22:33:44:55"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("SOLNOTEC.dll", "00:11:22:33:44:56"));
        }

        [Fact]
        public void HomeVersion_reads_the_processor_version()
        {
            // The environment variable is process-wide, so it is cleared before and after. With no
            // version, the helper returns an empty string and atLeast(1, 0, true) is expected to
            // hold.
            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VER", null);
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            Assert.Equal("", SOLNOTECHomeVersion.version());

            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VER", "Processor\r\nnic3 [lan] Version:2.8001.00012\r\n");
            try
            {
                // The version is the text after Version: up to the line end. Comparison goes by
                // major, then minor: 2.8001 meets 2.8001 and 1.9999, but not 2.8002 or 3.0.
                Assert.Equal("2.8001.00012", SOLNOTECHomeVersion.version());
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
                Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
                Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002, true));
                Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
            }
            finally { Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VER", null); }
        }

        [Fact]
        public void DriverVersion_is_the_library_version()
        {
            var assembly = typeof(SOLNOTECLicenseFiles).Assembly;

            Assert.Equal(assembly.GetName().Version.ToString(), SOLNOTECLicenseFiles.driverVersion(assembly));
        }
    }
}
