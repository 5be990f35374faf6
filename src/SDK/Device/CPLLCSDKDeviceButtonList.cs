using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// An SDK device that shows a button-list device's choices on the owner's UI. Each kind of
    /// list builds its own list through newList.
    /// </summary>
    public abstract class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        protected CPLLCSDKExtensionUIButtonList _list;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner,SOLNOTECListButtonsDevice device,string item,int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item,number);
        }

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item,int number);

        public SOLNOTECListButtonsDevice getInfo()
        {
            return _device;
        }

        public CPLLCSDKExtensionUI getUI()
        {
            return _owner.getUI();
        }

        public CPLLCSDKSettings getSettings()
        {
            return _owner.getSettings();
        }
    }
}
