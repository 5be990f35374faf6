/*
 * Holds the folder paths, flag file names, separator and special key values shared by the
 * licensing and debug code.
 */
namespace SOLNOTEC.License
{
	public static class SOLNOTECLicensePaths
	{
		public const string cBundlePrefix               = "SOLNOTEC.SOLNOTEC.";  // All bundles are SOLNOTEC ones

		// Top or cRoot
		public const string cToolkit                    = "Toolkit";
		public const string cRoot                       = "/user/Data/ThirdParty/SOLNOTEC";
		public const string cExtensions                 = "/user/Data/ThirdParty/SOLNOTEC/extensions";
		public const string cForce                      = "/user/Data/ThirdParty/SOLNOTEC/force";
		public const string cDebug                      = "/user/Data/ThirdParty/SOLNOTEC/debug";

		// Top
		public const string cDevelopment                = "SOLNOTEC.Development.flag";

		public const string cSiteSku                    = "SOLNOTEC.SOLNOTEC.Site";

		// Shared
		public const string cAll                        = "ALL";
		/// <summary>
		/// Separates the parts of flag file names, so none of the filtered parts may contain it.
		/// </summary>
		public const char   cSep                        = '~';

		// Locks
		public const string cBadKey                     = "INVALID-KEY";
		/// <summary>
		/// Key part written for an empty key; parse reads it back as an empty key.
		/// </summary>
		public const string cNoKey                      = "NO-KEY";
		/// <summary>
		/// "FREE" is not valid hex, so it can only come from freeName, never from fileKey.
		/// </summary>
		public const string cFreeKey                    = "FREE";

		// Bundles
		public static readonly string[] cBundles        = new string[] { "SOLNOTEC" };
	}
}
