/*
 * Gives a button-list device an interlocked list, where one option is active at a time: newList
 * supplies that list, and Current and setMode reach it through the shared _list field, logging via
 * onConsole only when a handler is set.
 */
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes
using Crestron.SimplSharpPro;                       	// For Basic SIMPL#Pro classes

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Database.Device;
using SOLNOTEC.SDK.Global;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
        public CPLLCSDKDeviceListInterlock(
            ICPLLCOwner owner,
            BaseClass.SOLNOTECListButtonsDevice device,
            string item,
            int number = 10
        ) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Passes a fixed 100 along with the model's coverType, while item and number go through
        /// unchanged.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList
            newList(string item, int number)
        {
            if (onConsole != null)
            {
                onConsole("CPLLCSDKDeviceListInterlock.newList for " + this.getDevice().Name + " with item '" + item + "' and number '" + number + "'");
            }
            return new CPLLCSDKExtensionUIListInterlock(
                getOwner(),
                getModel().coverType,
                100,
                item,
                number
            );
        }

        #region SET
        public string Current 
        {
            get
            {
                // Returns an empty string rather than null when _list is null or is not an
                // interlocked list.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? "";
            }
        }
        /// <summary>
        /// If _list is not an interlocked list, only the log line runs and the mode is silently
        /// dropped.
        /// </summary>
        public void setMode(string mode)
        {
            if (onConsole != null)
            {
                onConsole("CPLLCSDKDeviceListInterlock.setMode for " + this.getDevice().Name + " with mode " + mode);
            }
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
        #endregion SET
    }
}
