using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
	public static class CPLLCMD5
	{
		/// <summary>The MD5 digest of bytes as hex, upper case when upper.</summary>
		public static string computeHex(byte[] bytes , bool upper)
		{
			using(var md5 = MD5.Create())
			{
				var hex = new StringBuilder();
				foreach(byte b in md5.ComputeHash(bytes)) hex.Append(b.ToString(upper ? "X2" : "x2"));

				return hex.ToString();
			}
		}
	}
}
