namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which only one choice is current at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKExtensionUI ui,string coverType,int size,string item,int number)
            : base(ui,coverType,size,item,number)
        {
        }

        // "" until a mode is set
        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
