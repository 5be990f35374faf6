namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of number buttons for item on a UI, drawn with the given cover type and size.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly CPLLCSDKExtensionUI ui;
        protected readonly string coverType;
        protected readonly int size;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKExtensionUI ui,string coverType,int size,string item,int number)
        {
            this.ui = ui;
            this.coverType = coverType;
            this.size = size;
            this.item = item;
            this.number = number;
        }
    }
}
