namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The owner's extension UI, which lists are shown on.
    /// </summary>
    public class CPLLCSDKExtensionUI
    {
    }
}
