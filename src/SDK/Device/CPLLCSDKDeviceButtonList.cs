/*
 * A device shown as a list of buttons. The list is created once, in the constructor, through
 * newList, which a derived wrapper overrides to make a list of its own kind.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;                        //progress information="text"

        protected readonly ICPLLCOwner owner_;                  //the extension
        protected readonly SOLNOTECListButtonsDevice device_;   //the device the list shows
        protected SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            owner_ = owner;
            device_ = device;
            _list = newList(item, number);
        }

        protected virtual SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList(owner_, device_.coverType, 0, item, number);
        }
    }
}
