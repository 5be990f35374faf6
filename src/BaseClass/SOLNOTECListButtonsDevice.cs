namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device whose choices are shown as a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
	}
}
