/*
 * A list of buttons on the host's user interface: number buttons for item, from join on, drawn
 * as coverType. In the interlock list one mode is current at a time, and setMode makes a mode
 * current.
 */
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner_;                  //the extension

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int join, string item, int number)
        {
            owner_ = owner;
            owner_.toConsole(string.Format("CPLLCSDKExtensionUIButtonList {0} x{1} from join {2} as {3}", item, number, join, coverType));
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private volatile string current_ = string.Empty;        //the mode in force

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number) :
            base(owner, coverType, join, item, number)
        {
        }

        public string Current { get { return current_; } }

        public void setMode(string mode)
        {
            current_ = mode ?? string.Empty;
            owner_.toConsole("CPLLCSDKExtensionUIListInterlock current: " + current_);
        }
    }
}
