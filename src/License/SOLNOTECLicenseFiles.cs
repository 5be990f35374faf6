/*
 * Builds, parses and manages the names of flag files used for licensing. Each name joins a key, a
 * SKU and an optional id, version and bundle with the '~' separator. Parts are filtered before
 * joining: the key to uppercase hex and hyphens, the id to letters and digits, the version to
 * digits and dots. parse splits a name back into a SkuKey. The other methods create, delete, list
 * and test such files through SOLNOTECFile, or read attributes from an assembly's embedded source
 * file; their file and resource errors go to onException and become empty, false or null results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		public static Action<string> onConsole;
		public static Action<string , Exception> onException;

		public static void ensureDirs()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");

			try
			{
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
			}
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs" , ex);	}
		}

		public static void clearFolder(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder " + folder);

			// Each delete catches its own error, so one file that can't be deleted does not stop
			// the rest; a listing failure stops the whole pass.
			try	{	foreach(string f in SOLNOTECFile.List(folder , "*")) delete(folder , f);  }
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.clearFolder" , ex);	}
		}

		public static string entryName(string sku , string key , string id = "" , string version = "" , string bundle = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.entryName " + sku + " " + id + " " + version + " " + bundle);

			// The key goes through fileKey before composing: key " ab-12 ", sku "S" and id "x-1"
			// give "AB-12~S~x1".
			return composeName(fileKey(key) , sku , id , version , bundle);
		}

		private static string composeName(string key , string sku , string id , string version , string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.entryName " + sku + " " + id + " " + version + " " + bundle);

			string keys   = string.Format("{0}{1}{2}" , key , SOLNOTECLicensePaths.cSep , sku);

			string idp    = fileId(id);
			string vp     = fileVersion(version);
			// Trailing empty parts are dropped but inner ones are kept, so an empty id with
			// version "1.0" gives "KEY~SKU~~1.0", which parse reads back with an empty id. A
			// bundle not listed in cBundles is dropped.
			string bundle2 = (isBundle(bundle) == true) ? bundle : string.Empty;

			// Bundle comes after version
			if(bundle2 != string.Empty) return string.Format("{0}{1}{2}{3}{4}{5}{6}" , keys , SOLNOTECLicensePaths.cSep  , idp , SOLNOTECLicensePaths.cSep , vp , SOLNOTECLicensePaths.cSep , bundle2);
			if(vp != string.Empty)      return string.Format("{0}{1}{2}{3}{4}" , keys , SOLNOTECLicensePaths.cSep  , idp , SOLNOTECLicensePaths.cSep , vp);
			if(idp != string.Empty)     return string.Format("{0}{1}{2}" , keys , SOLNOTECLicensePaths.cSep  , idp);

			return keys;
		}

		public static string fileVersion(string version)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");

			string result = string.Empty;

			string v = (version ?? string.Empty).Trim();
			for(int i = 0 ; i < v.Length ; i++)
			{
				char c = v[i];
				// The cap counts kept characters, not characters read: "v1.2.3-beta" gives
				// "1.2.3".
				if(result.Length == 16) break ;

				if((c == '.') || ((c >= '0') && (c <= '9'))) result += c.ToString();
			}

			return result;
		}

		public static string fileId(string id)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");

			string result = string.Empty;

			string s = (id ?? string.Empty).Trim();
			for(int i = 0 ; i < s.Length ; i++)
			{
				char c = s[i];
				// Keeps only ASCII letters and digits, at most 32 of them, so "x-1" becomes "x1".
				if(result.Length == 32) break ;

				if( ((c >= '0') && (c <= '9'))
				 || ((c >= 'A') && (c <= 'Z'))
				 || ((c >= 'a') && (c <= 'z'))) result += c.ToString();
			}

			return result;
		}

		public static string fileKey(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");

			// Uppercasing first lets lowercase a-f pass the check below. An empty key yields
			// cNoKey, and any letter from G to Z or any other character yields cBadKey; "ab-12"
			// gives "AB-12".
			string key2 = (key ?? string.Empty).Trim().ToUpper();

			if(key2 == string.Empty)          return SOLNOTECLicensePaths.cNoKey;
			if(key2.Length > 64)              return SOLNOTECLicensePaths.cBadKey;

			/*
			 * If it's got anything except digits , hyphen. , and letters A , a-F , f
			 * then it's not one we're wanting.
			 */
			foreach(char c in key2)
			{
				if(c == '-') continue;
				if((c >= '0') && (c <= '9')) continue ;
				if((c >= 'A') && (c <= 'F')) continue ;

				return SOLNOTECLicensePaths.cBadKey;
			}

			return key2;
		}

		public static string freeName(string sku , string id = "" , string version = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.freeName " + sku + " " + id + " " + version);

			// The free key is joined directly, not through fileKey, which would turn "FREE" into
			// cBadKey because R is not a hex letter.
			return composeName(SOLNOTECLicensePaths.cFreeKey , sku , id , version , string.Empty);
		}

		public static bool isFree(SkuKey sk)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isFree " + sk.sku);

			return (  (sk.isEntry == true)
					&& (String.Equals(sk.key , SOLNOTECLicensePaths.cFreeKey , StringComparison.Ordinal)));
		}

		public static string siteName(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");

			// For example, key "ab" gives "AB~SOLNOTEC.SOLNOTEC.Site".
			return entryName(SOLNOTECLicensePaths.cSiteSku , key , string.Empty , string.Empty , string.Empty);
		}

		public static bool isBundle(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle " + bundle);

			if(string.IsNullOrEmpty(bundle)) return false;

			return (Array.IndexOf(SOLNOTECLicensePaths.cBundles , bundle) >= 0) ;
		}

		public static string bundleSku(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku " + bundle);

			if(isBundle(bundle) == false) return string.Empty;

			// With the single listed bundle "SOLNOTEC" this gives "SOLNOTEC.SOLNOTEC.SOLNOTEC";
			// bundleOfSku maps that back to "SOLNOTEC".
			return SOLNOTECLicensePaths.cBundlePrefix + bundle;
		}

		public static string bundleOfSku(string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku " + sku);

			foreach(var b in SOLNOTECLicensePaths.cBundles)
			{
				if(string.Equals(sku , SOLNOTECLicensePaths.cBundlePrefix + b , StringComparison.Ordinal) == true) return b ;
			}

			return string.Empty;
		}

		public static string bundleName(string bundle , string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName " + bundle);

			return entryName(SOLNOTECLicenseFiles.bundleSku(bundle) , key , string.Empty , string.Empty , string.Empty);
		}

		public static void writeFlag(string folder , string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag " + folder + " " + name);

			writeFlag2(folder , name);
		}

		private static void writeFlag2(string folder , string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag2 " + folder + " " + name);

			try 
			{
				// An existing file is left untouched; otherwise an empty file is written with
				// WriteAtomic.
				if (SOLNOTECFile.Exists(folder, name) == true) return;

				SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseFiles.writeFlag" , ex) ; }
		}

		public static void delete(string folder , string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.delete " + folder + " " + name);

			try {	SOLNOTECFile.Delete(folder , name);  }
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.delete" , ex);	}
		}

		public static SkuKey parse(string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.parse " + name);

			string[] parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);

			// Two to five parts form an entry. A name with no separator, such as "ALL", or with
			// six or more parts is kept whole as the sku, with isEntry false.
			bool isEntry = ( ( parts.Length >= 2) && (parts.Length <= 5));
			
			// A key part equal to cNoKey reads back as empty, mirroring fileKey's mapping of an
			// empty key.
			return new SkuKey
			{
				sku       = (isEntry == false) ? (name ?? string.Empty) : parts[1],
				key       = ((isEntry == true) && (parts[0] != SOLNOTECLicensePaths.cNoKey)) ? parts[0] : string.Empty,
				id        = ((isEntry == true) && (parts.Length >= 3)) ? parts[2] : string.Empty,
				version   = ((isEntry == true) && (parts.Length >= 4)) ? parts[3] : string.Empty,
				bundle    = ((isEntry == true) && (parts.Length == 5)) ? parts[4] : string.Empty,
				isEntry   = isEntry
			};
		}

		public static List<SkuKey> list(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.list " + folder);

			var result = new List<SkuKey>();

			try
			{
				// On a listing failure the error is reported and whatever was collected so far is
				// returned.
				foreach(string name in SOLNOTECFile.List(folder , "*") ) result.Add(parse(name));
			}
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.list" , ex);	}

			return result;
		}

		public static string driverVersion(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");

			var m = Regex.Match(version(assembly) , @"\[assembly: AssemblyVersion\(""(.*)""\)\]");
			if(m.Success == false) return string.Empty;

			return m.Groups[1].Value;
		}

		public static bool? licenseRequired(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");

			var m = Regex.Match(version(assembly) , @"\[assembly: SOLNOTEC.Platforms.PlatformLicenseRequired\(""(.*)""\)\]" , RegexOptions.IgnoreCase);
			// null means the attribute is absent; otherwise only the text "true", in any letter
			// case, gives true.
			if(m.Success == false) return null;

			return (String.Equals(m.Groups[1].Value , "true" , StringComparison.OrdinalIgnoreCase) == true);
		}

		private static string version(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.version");

			try
			{
				string postFix = assembly.GetName().Name + ".cs";

				foreach(string an in assembly.GetManifestResourceNames())
				{
					// Only the first resource whose name ends in the assembly name plus ".cs" is
					// read.
					if(an.EndsWith(postFix, StringComparison.OrdinalIgnoreCase) == false) continue;

					using(var stream = assembly.GetManifestResourceStream(an))
					using(var reader = new StreamReader(stream))
					{
						return reader.ReadToEnd();
					}
				}
			}
			catch(Exception ex)	{ onException?.Invoke("SOLNOTECLicenseFiles.version" , ex); }

			return string.Empty;
		}

		public static bool isDevelopment()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");

			try
			{
				return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot , SOLNOTECLicensePaths.cDevelopment);
			}
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment" , ex);	}

			return false;
		}

		public static bool flagExists(string folder , string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists " + folder + " " + sku);

			try
			{
				if(SOLNOTECFile.Exists(folder , sku) == true) return true;
				// A file named cAll in the folder satisfies the check for every sku.
				if(SOLNOTECFile.Exists(folder , SOLNOTECLicensePaths.cAll) == true) return true;
			}
			catch(Exception ex) {	onException?.Invoke("SOLNOTECLicenseFiles.flagExists" , ex);	}

			return false;
		}
	}
}
