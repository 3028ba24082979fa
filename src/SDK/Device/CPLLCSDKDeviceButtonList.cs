/*
 * The SDK page of a button-list device: it builds its UI list from the item its buttons are named
 * after and their number, and tells its owner when it is initialized or updated.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Database.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Global;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// Calls must come in order: establishActions builds the list, and List stays null until it has
	/// run.
	/// </summary>
	public class CPLLCSDKDeviceButtonList : ICPLLCDevice, ICPLLCDeviceExtension
	{
		private readonly ICPLLCOwner _owner;
		private readonly SOLNOTECListButtonsDevice _device;
		private readonly string _item;
		/// <summary>
		/// How many buttons the list holds; 10 unless the caller passes another count.
		/// </summary>
		private readonly int _number;

		/// <summary>
		/// The UI list, built with the actions
		/// </summary>
		protected CPLLCSDKExtensionUIButtonList _list;

		public Action<string> onConsole = null;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
		{
			_owner = owner;
			_device = device;
			_item = item;
			_number = number;
		}

		public ICPLLCOwner getOwner() { return _owner; }

		public SOLNOTECListButtonsDevice getDevice() { return _device; }

		/// <summary>
		/// The page holds no settings of its own, so the owner's settings are what shape this page.
		/// </summary>
		public CPLLCSDKDeviceModel getModel() { return _owner.Settings; }

		public CPLLCSDKExtensionUIButtonList List { get { return _list; } }

		public bool isInitialized { get; private set; }

		/// <summary>
		/// Subclasses may override this to build a different list; establishActions uses whatever
		/// it returns.
		/// </summary>
		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.newList for " + _device.Name + " with item '" + item + "' and number '" + number + "'");

			return new CPLLCSDKExtensionUIButtonList(getOwner(), getModel().coverType, 0, item, number);
		}

		public void RetrieveAttributes()
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.RetrieveAttributes for " + _device.Name);
		}

		public void establishActions()
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.establishActions for " + _device.Name);

			_list = newList(_item, _number);
			// The delegate is copied at this moment, so a console handler assigned after
			// establishActions never reaches the list.
			_list.onConsole = onConsole;
		}

		public void establishEvents()
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.establishEvents for " + _device.Name);
		}

		public void handleInitialization()
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.handleInitialization for " + _device.Name);

			// Nothing here resets the flag, so it stays true after the first call.
			isInitialized = true;
		}

		public void update()
		{
			onConsole?.Invoke("CPLLCSDKDeviceButtonList.update for " + _device.Name);

			// When the owner is a CPLLCSDKExtensionBase, this raises its state-changed event so
			// the host reads the device again.
			_owner.onUpdate();
		}
	}
}
