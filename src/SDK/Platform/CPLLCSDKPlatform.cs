/*
 * Base of a cloud platform driver. It declares the configuration through _config(), keeps the
 * values the host applies and the errors found in them, links in the background once per set of
 * values, and pairs each device the account brings: filtered by the options, handed to the host
 * with its category, given its state when the host applies it, and updated when the device
 * changes. A debug switch (the driver's flag files) routes the console while debug is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// Blueprint for platform objects
	/// </summary>
	public class CPLLCSDKPlatform : ConfigurableDriverEntity
	{
		/// <summary>
		/// The step in which the host applies the account and the options
		/// </summary>
		public const string accountStep = "account";

		private readonly DriverImplementationResources _resources;
		private readonly SOLNOTECBaseDevice _descriptor;
		private readonly ConfigurationItemErrors _errorList = new ConfigurationItemErrors();
		private readonly Dictionary<string, CPLLCSDKPlatformExtension> _paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
		private readonly SOLNOTECDebugSwitch _debug;
		private CPLLCSDKPlatformConfig _configuration = new CPLLCSDKPlatformConfig();
		private bool _hasLink;
		private string _linkedKey;

		/// <summary>
		/// How the console lines name this platform
		/// </summary>
		protected readonly string _module;

		public Action<string> onConsole = null;

		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string name)
			: base(args?.ControllerId)
		{
			_resources = resources;
			_descriptor = device;
			_module = module;

			_debug = new SOLNOTECDebugSwitch(GetType().Assembly, module, false);
			_debug.onException = (area, ex) => onException(area, ex);
			_debug.onChanged = (on) => handleDebug();
			_debug.Start();
		}

		/// <summary>
		/// The platform's own device, the host's pairing resources and whether debug is on
		/// </summary>
		public SOLNOTECBaseDevice _device() { return _descriptor; }

		public DriverImplementationResources _pairing() { return _resources; }

		public bool _testing() { return _debug.isOn; }

		public string linkedKey { get { return _linkedKey; } }

		#region configuration

		protected void beginPlatform(bool hasLink)
		{
			onConsole?.Invoke(_module + " beginPlatform " + hasLink);

			_hasLink = hasLink;
			_configuration = new CPLLCSDKPlatformConfig();
		}

		protected void endPlatform()
		{
			onConsole?.Invoke(_module + " endPlatform " + _configuration.Items.Count);

			RaiseDefinitionChangedEvent();
		}

		public CPLLCSDKPlatformConfig _config() { return _configuration; }

		protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
		{
			onConsole?.Invoke(string.Format("{0} isLinkStep {1}, {2}", _module, action, stepId));

			return _hasLink && stepId == accountStep;
		}

		protected ConfigurationItemErrors _errors() { return _errorList; }

		protected void invalidOption(string key, string message)
		{
			onConsole?.Invoke(_module + " invalidOption " + key + " " + message);

			_errorList[key] = message;
		}

		/// <summary>
		/// The account refused the credentials: an error on each key that errorsOn ties fields to
		/// </summary>
		protected void invalidToken()
		{
			onConsole?.Invoke(_module + " invalidToken");

			foreach (var key in _configuration.tiedKeys())
				invalidOption(key, "the account refused these credentials");
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke(string.Format("{0} ApplyConfigurationItems {1}, {2}", _module, action, stepId));

			_errorList.Clear();

			_configuration.apply(values);

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// The errors found, each on every field its key is tied to, or null when there were none
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			onConsole?.Invoke(string.Format("{0} handleApplyConfigurationItemsReturn {1}", _module, _errorList.Count));

			if (_errorList.Count == 0)
				return null;

			var errors = new ConfigurationItemErrors();

			foreach (var e in _errorList)
				foreach (var field in _configuration.fieldsOf(e.Key))
					errors[field] = e.Value;

			return errors;
		}

		#endregion

		#region linking

		/// <summary>
		/// Runs the link on its own thread and remembers the values it was made with
		/// </summary>
		protected void linkInBackground(string key, Action link)
		{
			onConsole?.Invoke(_module + " linkInBackground");

			_linkedKey = key;

			var thread = new Thread(() =>
			{
				try
				{
					link();
				}
				catch (Exception ex)
				{
					onException(_module + " link", ex);
				}
			});

			thread.IsBackground = true;
			thread.Start();
		}

		public virtual void onException(string area, Exception ex)
		{
			CrestronConsole.PrintLine(string.Format("{0} {1} - {2}", _module, area, ex?.Message));

			onConsole?.Invoke(ex?.ToString());
		}

		public virtual void onError(string text)
		{
			CrestronConsole.PrintLine(_module + " " + text);
		}

		/// <summary>
		/// A link ended
		/// </summary>
		public virtual void onEnd()
		{
			onConsole?.Invoke(_module + " onEnd");
		}

		#endregion

		#region pairing

		private List<CPLLCSDKPlatformExtension> extensions()
		{
			lock (_paired)
				return _paired.Values.ToList();
		}

		/// <summary>
		/// True when the device is not to be paired now: a sensor or fan whose native option is off,
		/// or an ID already paired, which is paired again in its place
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(_module + " filterPairedDevice " + device.ID);

			if ((device is SOLNOTECSensorDevice) && !_configuration.isNativeSensors())
				return true;

			if ((device is SOLNOTECFanDevice) && !_configuration.isNativeFans())
				return true;

			CPLLCSDKPlatformExtension old;

			lock (_paired)
				_paired.TryGetValue(device.ID, out old);

			if (old == null)
				return false;

			var again = pairAgain(old as IPlatformExtension, device);

			lock (_paired)
				_paired.Remove(device.ID);

			_resources?.RemovePairedDevice(old);

			old.Dispose();

			if (again != null)
				establishPairedDevice(again, device, again.UxCategory);

			return true;
		}

		protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
		{
			return null;
		}

		/// <summary>
		/// Hands the extension to the host with its category; once the host applies it, it gets the
		/// device's current state
		/// </summary>
		protected void establishPairedDevice(IPlatformExtension pair, SOLNOTECBaseDevice device, DeviceUxCategory category)
		{
			onConsole?.Invoke(string.Format("{0} establishPairedDevice {1} as {2}", _module, device.ID, category));

			var extension = pair as CPLLCSDKPlatformExtension;

			if (extension == null)
				return;

			extension.onExtensionConsole += text => onConsole?.Invoke(text);
			extension.onExtensionException += (area, ex) => onException(area, ex);
			extension.onNewDevice = e => { e.updateDevice(device); e.Update(); };

			lock (_paired)
				_paired[device.ID] = extension;

			_resources?.AddPairedDevice(extension, category);
		}

		/// <summary>
		/// A device changed: its extension takes the device and tells the host
		/// </summary>
		public void onUpdate(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(_module + " onUpdate " + device.ID);

			CPLLCSDKPlatformExtension extension;

			lock (_paired)
				_paired.TryGetValue(device.ID, out extension);

			if (extension == null)
				return;

			extension.updateDevice(device);
			extension.Update();
		}

		#endregion

		#region debug

		/// <summary>
		/// Routes the console to the debug switch's logger while debug is on, and tells each extension
		/// </summary>
		protected virtual void handleDebug()
		{
			var on = _debug.isOn;

			onConsole = on ? (Action<string>)_debug.Log : null;

			onConsole?.Invoke(_module + " handleDebug " + on);

			foreach (var extension in extensions())
				extension.onDebuggingStateChange(on);
		}

		#endregion

		public override void Dispose()
		{
			onConsole?.Invoke(_module + " Dispose");

			_debug.Dispose();

			foreach (var extension in extensions())
				extension.Dispose();

			base.Dispose();
		}
	}
}
