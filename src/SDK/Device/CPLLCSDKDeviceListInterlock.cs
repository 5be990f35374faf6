/*
 * Wraps a button-list device whose list is an interlock list. It reads the current choice from
 * that list and passes mode changes to it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner,SOLNOTECListButtonsDevice device,string item,int number = 10)
            : base(owner,device,item,number)
        {
        }

        /// <summary>
        /// Builds an interlock list from the UI, the settings' cover type, a fixed 100 and the
        /// given item and count.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item,int number)
        {
            onConsole?.Invoke("DEBUG-TRACE:"+getInfo().Name+" What to check If something went wrong while organizing lists "+item+"|"+number);
            return new CPLLCSDKExtensionUIListInterlock(getUI(),getSettings().coverType,100,item,number);
        }
        public string Current 
        {
            get
            {
                // Gives an empty string, never null, when _list is missing or is not an interlock
                // list.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // The trace is written even when _list is not an interlock list, and then the mode is
            // silently ignored.
            onConsole?.Invoke("DEBUG-TRACE:" + getInfo().Name + " What to check If something went wrong while organizing interlockmode "+mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
