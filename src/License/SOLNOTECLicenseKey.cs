/*
 * Derives a license key string from a driver identifier and a device identifier, such as the
 * processor's MAC address. Both are uppercased, joined with a hyphen, encoded as UTF-16 and passed
 * to CPLLCMD5.computeHex. The first 28 characters of the result are then grouped in fours with
 * hyphens. Errors yield an empty string.
 */
using System;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseKey
	{
		public static Action<string> onConsole;
		public static Action<string , Exception> onException;

		/*
		 * Methods
		 */
		public static string MAC()
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.MAC");

			try
			{
				string mac = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS , 0) ?? string.Empty).Trim().ToUpperInvariant();

				if(mac == string.Empty) onConsole?.Invoke("SOLNOTECLicenseKey.MAC - Cannot detect processor network"); 

				return mac;
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseKey.MAC" , ex); return string.Empty; }
		}

		public static string getKey(string dll , string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.getKey " + dll);

			try
			{
				var hash = hashedKey(dll , mac);

				return formatedKey(hash);
			}
			catch(Exception ex) { onException?.Invoke("SOLNOTECLicenseKey.getKey" , ex); }

			return string.Empty;
		}

		private static string hashedKey(string driverId , string deviceId)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.hashedKey " + driverId);

			string temp = driverId.ToUpperInvariant() 
			            + "-"
			            + deviceId.ToUpperInvariant();

			var unicodeEncoder      = Encoding.Unicode.GetEncoder();

			byte[] dataBytes        = new byte [(temp.Length * 2)];
			// Encoding.Unicode writes two bytes per char, which is why the buffer is twice the
			// string length; "AB-12" becomes ten bytes.
			unicodeEncoder.GetBytes(temp.ToCharArray() , 0 , temp.Length , dataBytes , 0 , true);

			return SOLNOTEC.Support.CPLLCMD5.computeHex(dataBytes , true);
		}

		private static string formatedKey(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.formatedKey");

			StringBuilder fKey = new StringBuilder();
			
			// Reads characters 0 through 27 and inserts a hyphen after each group except the
			// seventh, giving seven groups and six hyphens, 34 characters in all; the input must
			// be at least 28 characters long.
			for(int i = 0; i < 28; i += 4)
			{
				int j = 0;

				for(j = i; j < 4 + i; j++)
				{
					fKey.Append(key[j]);
				}

				if(j == 28) break;

				fKey.Append('-');
			}

			return fKey.ToString();
		}
	}
}
