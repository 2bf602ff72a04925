/*
 * Builds a button list whose items interlock, creating it through the overridden factory and
 * forwarding the current selection and mode changes to that list.
 */
namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : SOLNOTEC.SDK.Device.CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : 
				base(owner, device, item, number)
		{
		}

		/// <summary>
		/// Logs the list's creation and returns an interlock list built with the device's cover
		/// type.
		/// </summary>
		protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke(string.Format(SOLNOTEC.BaseClass.Localization.Language.Message.DEVICE_JOIN_CREATE_LIST,device_.Name,item,number));
			return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(owner_,device_.coverType,100,item,number);
		}

		/// <summary>
		/// Shared Current from list's Current Property
		/// </summary>
		public string Current
		{
			get
			{
				// Returns an empty string when _list is null or not an interlock list.
				return (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
			}
		}

		public void setMode(string mode)
		{
			// Logs first; if _list is not an interlock list, the mode change is silently skipped.
			onConsole?.Invoke("CPLLCSDKDeviceListInterlock " + device_.Name + " setMode: " + mode);
			(_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
