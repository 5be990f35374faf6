using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The driver that owns SDK devices; it hands them its extension UI and its settings.
	/// </summary>
	public interface ICPLLCOwner
	{
		CPLLCSDKExtensionUI getUI();
		CPLLCSDKSettings getSettings();
	}
}
