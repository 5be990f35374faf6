namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The owner's settings that its SDK devices read.
    /// </summary>
    public class CPLLCSDKSettings
    {
        // the kind of cover the owner's lists show
        public string coverType { get; set; } = string.Empty;
    }
}
