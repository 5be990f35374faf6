namespace SOLNOTEC.License
{
	/// <summary>
	/// A licence file's name taken apart by SOLNOTECLicenseFiles.parse.
	/// </summary>
	public class SkuKey
	{
		public string sku;
		public string key;
		public string id;
		public string version;
		public string bundle;
		public bool   isEntry;
	}
}
