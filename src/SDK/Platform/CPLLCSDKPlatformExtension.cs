/*
 * Base class for each paired sub-device that the cloud platform creates. The extension borrows the
 * platform's device and pairing objects and sends its console and exception output back through
 * events the platform subscribes to. When configuration arrives it marks itself applied, so the
 * platform's onNewDevice callback can act on it. Subclasses shape their page with nativeSettings
 * or pageSettings, call applyPaired from their own configuration handler, and use applyPage to
 * build actions and events. Display lines are staged with establishDisplay, handed to the platform
 * with addDisplayLines, then updated live by title through setDisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel;

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// Blueprint for platform extension objects
	/// </summary>
	public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice
	{
		/// <summary>
		/// Each entry is {title, key, value}. The title comes from the line's 1-based position so
		/// setDisplay can find it, and the value slot is overwritten in place.
		/// </summary>
		private readonly List<String[]> _display = new List<String[]>();
		private CPLLCSDKPlatform _owner;
		private DeviceUxCategory _category;
		private bool _applied = false;

		/// <summary>
		/// Fires back to the platform with extension log information
		/// </summary>
		public event sendString onExtensionConsole;

		/// <summary>
		/// Fires back to the platform with extension exception information
		/// </summary>
		public event sendException onExtensionException;

		/// <summary>
		/// Set by the platform and invoked from _applying on every apply, so it can fire more than
		/// once for the same extension.
		/// </summary>
		internal Action<CPLLCSDKPlatformExtension> onNewDevice;

		/// <summary>
		/// Creates a new extension object
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="id"></param>
		protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
			: base(owner._device(), owner._pairing(), id)
		{
			// A failure here is only reported; the object is still constructed, possibly without
			// its owner or console forwarding set.
			try
			{
				// Stored first so getPlatform and pollingScope return the owner from the start.
				setPlatform(owner);

				// Base-class console text is routed through forwardConsole to onExtensionConsole
				// subscribers; with none, it is dropped.
				this.onConsole = forwardConsole;

				// general...
				Settings.isExtension = false;
				// Extensions start licensed and enabled, and onLicenseStateChanged can change the
				// licence state later.
				isLicensed = true;
				isEnabled = true;
			}

			catch (Exception ex)
			{
				onException(av.my(-52961449), ex);
			}
		}

		/// <summary>
		/// Common section for the SDK platform object, allows the extensions to call into the platform
		/// </summary>
		internal CPLLCSDKPlatform getPlatform() { return _owner; }
		internal void setPlatform(CPLLCSDKPlatform owner) { _owner = owner; }

		/// <summary>
		/// Categorical assignment to the SIMPL+ UI section for extensions
		/// </summary>
		public DeviceUxCategory UxCategory { get { return _category; } set { _category = value; } }

		/// <summary>
		/// Allows other methods to know if Apply* (...) was called or that the device is waiting for context
		/// </summary>
		public bool hasApplied { get { return _applied; } }
		internal void setApplied(bool applied) { _applied = applied; }

		/// <summary>
		/// Remake the extension, much like new-ing the initial object
		/// </summary>
		protected internal Func<bool, IPlatformExtension> remake;

		/// <summary>
		/// Manual dispose override, called by the owning extension...
		/// </summary>
		protected Action disposeWrapper;

		/// <summary>
		/// Exposure of the exception handler to allow SIMPL+ extensions using SDK+ the opportunity to route in the platform's one...
		/// </summary>
		/// <param name="area"></param>
		/// <param name="ex"></param>
		public override void onException(string area, Exception ex)
		{
			// With no subscriber, the exception is dropped.
			onExtensionException?.Invoke(area, ex);
		}

		/// <summary>
		/// Stays 0 until the first Dispose, which swaps it to 1.
		/// </summary>
		private int _disposed;

		/// <summary>
		/// Call this from the device blueprint...
		/// </summary>
		public override void Dispose()
		{
			// Logged on every call, including repeated calls that return early below.
			onConsole?.Invoke(av.my(-52961525) + base.ControllerId);

			// Exchange returns the previous value, so a second or concurrent Dispose sees 1 and
			// leaves without stopping polling or calling base.Dispose again.
			if (Interlocked.Exchange(ref _disposed, 1) != 0)
				return;

			try
			{
				// Polling stops before the subclass cleanup so no poll runs while resources are
				// released. If either step throws, the error is reported and base.Dispose still
				// runs.
				stopPolling();

				disposeWrapper?.Invoke();
			}

			catch (Exception ex)
			{
				onException(av.my(-52961502), ex);
			}

			base.Dispose();
		}

		/// <summary>
		/// Platform asking to update the device
		/// </summary>
		public virtual void Update()
		{
			onUpdate();
		}

		/// <summary>
		/// Platform telling extension to call register any feedback request against the device
		/// </summary>
		public virtual void Link()
		{

		}

		/// <summary>
		/// Platform informing the extension against a button click
		/// </summary>
		/// <param name="user"></param>
		public virtual void Trigger(string user)
		{

		}

		/// <summary>
		/// Paired update, parsed data will always be done, extension can override the platform update method
		/// </summary>
		/// <param name="device"></param>
		public virtual void updateDevice(SOLNOTECBaseDevice device)
		{
		}

		/// <summary>
		/// Debugging override...
		/// </summary>
		/// <param name="state"></param>
		public virtual void onDebuggingStateChange(bool state)
		{
			// The extension flag and its Settings copy are set together so they stay in step.
			this.isTesting = state;
			this.Settings.isTesting = state;
		}

		/// <summary>
		/// Platform tells us it can't talk to the paired device...
		/// </summary>
		public virtual void onPlatformDisconnect()
		{
			this.stopPolling();
		}

		/// <summary>
		/// Overload for the base polling object in case the extension doesn't have an SDK
		/// </summary>
		public override object pollingScope { get { return getPlatform(); } }

		#region applying

		/// <summary>
		/// The extension is marked applied and onNewDevice fires before the base applies the
		/// values, so the callback runs ahead of the new values taking effect.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			_applying();

			return base.ApplyConfigurationItems(action, stepId, values);
		}

		private void _applying()
		{
			this.onConsole?.Invoke(av.my(-52961574) + base.ControllerId);

			setApplied(true);

			onNewDevice?.Invoke(this);
		}

		/// <summary>
		/// Paired pages generally need to inherit the status of the main platform to survive...
		/// </summary>
		/// <param name="device"></param>
		/// <param name="action"></param>
		/// <param name="stepId"></param>
		/// <param name="values"></param>
		/// <param name="applied"></param>
		/// <returns></returns>
		protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action applied)
		{
			onConsole?.Invoke(string.Format(av.my(-52961651), this._module, device.Name, action, stepId));

			// This step id is ignored entirely: no applied flag, no callback and a null result,
			// matching the platform's own check of the same id.
			if (stepId == av.my(-53022543))
				return null;

			_applying();

			// The base return value is discarded; errors are read from eDict and reported through
			// handleApplyConfigurationItemsReturn.
			base.ApplyConfigurationItems(action, stepId, values);

			// The caller's applied action runs only when one was given and no configuration errors
			// were collected.
			if ((eDict.Count == 0) && (applied != null))
				applied();

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// SDK based pages that provide unique interfaces for events and actions against devices...
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="sdk"></param>
		/// <param name="polled"></param>
		/// <param name="update"></param>
		protected void applyPage<T>(T sdk, SOLNOTECBaseDevice polled = null, bool update = false) where T : ICPLLCDevice, ICPLLCDeviceExtension
		{
			onConsole?.Invoke(string.Format(av.my(-52961602), this._module, update));

			// Attributes, actions and events are set up in this fixed order before initialization,
			// so the definition-changed event raised below describes a finished page.
			sdk.RetrieveAttributes();

			sdk.establishActions();

			sdk.establishEvents();

			sdk.handleInitialization();

			if (update)
				sdk.update();

			base.RaiseDefinitionChangedEvent();

			this.onEnd();

			// Devices that poll get one poll at once instead of waiting for the first interval.
			if ((polled != null) && (polled.hasPolling))
				polled.pollingUpdate();
		}

		#endregion

		/// <summary>
		/// Native platform and page settings to use a coverType page with no polling, etc...
		/// </summary>
		/// <param name="coverType"></param>
		protected void nativeSettings(string coverType = null)
		{
			// Turns the page into a plain native device: no serial link, no actions, events, UI,
			// click, tile-only or pin, and every listed default off. A null coverType leaves any
			// earlier value in place.
			onConsole?.Invoke(_module + av.my(-52961697) + coverType);

			Settings.isSerial = false;
			Settings.isDevice = true;

			if (coverType != null)
				Settings.coverType = coverType;

			// other native things to note...

			Settings.hasActions = false;
			Settings.hasEvents = false;
			Settings.hasUi = false;
			Settings.hasClick = false;
			Settings.hasTileOnly = false;
			Settings.hasPin = false;
			Settings.defHome = false;
			Settings.defRoom = false;
			Settings.defClick = false;
			Settings.defFeedback = false;
			Settings.defTileOnly = false;
		}

		/// <summary>
		/// Method to normalize building a page for a device that will use events/actions
		/// </summary>
		protected void pageSettings()
		{
			onConsole?.Invoke(_module + av.my(-52961688));

			// Only the screen and pin prompts are shown and room is the default, while actions and
			// events are switched on.
			Settings.promptScreen = true;
			Settings.promptClick = false;
			Settings.promptFields = false;
			Settings.promptPin = true;
			Settings.promptAuto = false;
			Settings.promptAutoSeconds = false;
			Settings.promptFeedback = false;
			Settings.promptTileOnly = false;
			Settings.promptPolling = false;
			Settings.promptIcons = false;
			Settings.defHome = false;
			Settings.defRoom = true;

			Settings.useOnlyFeedback = false;
			Settings.forceFeedback = false;

			Settings.hasActions = true;
			Settings.hasEvents = true;
		}

		/// <summary>
		/// Quick addition to the overall display, allows for the caller to be lazy...
		/// </summary>
		/// <param name="display"></param>
		protected void establishDisplay(IEnumerable<KeyValuePair<string, string>> display)
		{
			onConsole?.Invoke(_module + av.my(-52961676));

			// A null list adds nothing. Titles go on from the lines already staged, so two pairs
			// added to none get titles for positions 1 and 2. A null value is stored as empty.
			var list = (display ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();

			for (int i = 0; i < list.Count; i++)
				_display.Add(new string[] { String.Format(av.my(-52961764), _display.Count + 1), list[i].Key, list[i].Value ?? string.Empty });
		}

		/// <summary>
		/// Sets each line into the platform...
		/// </summary>
		protected void addDisplayLines()
		{
			onConsole?.Invoke(string.Format(av.my(-52961752), this._module, _display.Count));

			// Every staged line is passed to hostDisplay, not just new ones, so a second call sends
			// earlier lines again.
			foreach (var e in _display)
				hostDisplay.addDisplay(e[0], e[1],av.my( -52961846), e[2]);
		}

		/// <summary>
		/// Spits back a list that the caller can use more easily
		/// </summary>
		/// <returns></returns>
		protected List<KeyValuePair<string, string>> displayLines()
		{
			onConsole?.Invoke(string.Format(av.my(-52961913), this._module, _display.Count));

			// Only key and value are returned and the title is dropped; later setDisplay changes
			// do not reach a list already returned.
			return _display.Select(e => new KeyValuePair<string, string>(e[1], e[2])).ToList();
		}

		/// <summary>
		/// Class house keeping for updating display lines without relying on extensions' overrides of update...
		/// </summary>
		protected virtual bool showsDisplay { get { return true; } }

		/// <summary>
		/// Pass in a string of text that will match a field on the in memory display list and update the platform, note - display starts at "Line 1"....
		/// </summary>
		/// <param name="title"></param>
		/// <param name="text"></param>
		public void setDisplay(string title, string text)
		{
			onConsole?.Invoke(_module + av.my(-53061124) + this.Device?.Name + av.my(-52961876) + title + av.my(-53019399) + text + av.my(-53037920));

			// Lookup is by the generated title, not the key. An unknown title changes nothing and
			// sends nothing.
			var e = _display.FirstOrDefault(z => z[0] == title);

			if (e == null)
				return;

			// The stored value is updated even when showsDisplay is false, so a later showDisplay
			// still pushes it.
			e[2] = text ?? string.Empty;

			if (showsDisplay)
				hostDisplay?.setLive(e[0], e[2]);
		}

		/// <summary>
		/// Manual display call from the extension when a new value has been parsed, the values here are assumed already updated in the setDisplay (...) call...
		/// </summary>
		protected void showDisplay()
		{
			onConsole?.Invoke(string.Format(av.my(-52961864), _module, this.Device?.Name, _display.Count));

			// Pushes every stored value, including lines left unchanged since the last push.
			foreach (var e in _display)
				hostDisplay?.setLive(e[0], e[2]);
		}

		/// <summary>
		/// Forcing licensing is part of hte platform, CP.Up may have the extensions...
		/// </summary>
		/// <param name="state"></param>
		public void onLicenseStateChanged(bool state)
		{
			onConsole?.Invoke(string.Format(av.my(-52961959), state));

			// isLicensed is set before the hooks run, so onLicenseExpired and onIsLicensed see the
			// new state.
			this.isLicensed = state;

			if (!isLicensed)
				onLicenseExpired();
			else
				onIsLicensed();
		}

		/// <summary>
		/// Essentially a forwarder for logging back against the platform...
		/// </summary>
		/// <param name="text"></param>
		private void forwardConsole(string text)
		{
			onExtensionConsole?.Invoke(text);
		}
	}
}
