/*
 * Base of every extension the platform hands the host: its page model, its licence and testing
 * state, the configuration values the host applied with the errors found in them, the display
 * lines it shows, and the state-changed event by which it tells the host to read it again.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Database.Device;
using SOLNOTEC.SDK.Global;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// Blueprint for extension objects
	/// </summary>
	public class CPLLCSDKExtensionBase : ConfigurableDriverEntity, ICPLLCOwner
	{
		private readonly CPLLCSDKDeviceModel _settings = new CPLLCSDKDeviceModel();
		private readonly Dictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();

		public Action<string> onConsole = null;

		/// <summary>
		/// Creates the extension for a device, on the host's pairing resources
		/// </summary>
		public CPLLCSDKExtensionBase(SOLNOTECBaseDevice device, DriverImplementationResources pairing, string id)
			: base(id)
		{
			Device = device;
			_module = GetType().Name;
		}

		/// <summary>
		/// The page model
		/// </summary>
		public CPLLCSDKDeviceModel Settings { get { return _settings; } }

		public SOLNOTECBaseDevice Device { get; protected set; }

		public bool isLicensed { get; set; }

		public bool isEnabled { get; set; }

		public bool isTesting { get; set; }

		/// <summary>
		/// How the console lines name this extension
		/// </summary>
		protected string _module;

		/// <summary>
		/// The display lines handed to the host
		/// </summary>
		public readonly CPLLCSDKDisplay hostDisplay = new CPLLCSDKDisplay();

		/// <summary>
		/// The errors found while applying the last step: field key -> message
		/// </summary>
		protected readonly ConfigurationItemErrors eDict = new ConfigurationItemErrors();

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke(string.Format("{0} ApplyConfigurationItems {1}, {2}", _module, action, stepId));

			eDict.Clear();

			foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
				_values[value.Key] = value.Value;

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// The errors of the last step, or null when there were none
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			onConsole?.Invoke(string.Format("{0} handleApplyConfigurationItemsReturn {1}", _module, eDict.Count));

			if (eDict.Count == 0)
				return null;

			var errors = new ConfigurationItemErrors();

			foreach (var e in eDict)
				errors[e.Key] = e.Value;

			return errors;
		}

		/// <summary>
		/// Tells the host that the state changed
		/// </summary>
		public virtual void onUpdate()
		{
			onConsole?.Invoke(_module + " onUpdate " + ControllerId);

			RaiseStateChangedEvent();
		}

		/// <summary>
		/// A page or a link has been built
		/// </summary>
		public virtual void onEnd()
		{
			onConsole?.Invoke(_module + " onEnd " + ControllerId);
		}

		public virtual void stopPolling()
		{
			onConsole?.Invoke(_module + " stopPolling " + ControllerId);
		}

		/// <summary>
		/// The object whose polling this extension follows
		/// </summary>
		public virtual object pollingScope { get { return this; } }

		/// <summary>
		/// The licence ran out: the extension is disabled
		/// </summary>
		protected virtual void onLicenseExpired()
		{
			onConsole?.Invoke(_module + " onLicenseExpired " + ControllerId);

			isEnabled = false;
		}

		/// <summary>
		/// The licence holds: the extension is enabled
		/// </summary>
		protected virtual void onIsLicensed()
		{
			onConsole?.Invoke(_module + " onIsLicensed " + ControllerId);

			isEnabled = true;
		}

		public virtual void onException(string area, Exception ex)
		{
			onConsole?.Invoke(_module + " " + area + ": " + ex?.Message);
		}

		public override void Dispose()
		{
			onConsole?.Invoke(_module + " Dispose " + ControllerId);

			base.Dispose();
		}
	}

	/// <summary>
	/// The display lines of an extension: title -> key, type and value, updated live by title
	/// </summary>
	public class CPLLCSDKDisplay
	{
		private readonly List<string[]> _lines = new List<string[]>();

		public Action<string> onConsole = null;

		public void addDisplay(string title, string key, string type, string value)
		{
			onConsole?.Invoke("CPLLCSDKDisplay.addDisplay " + title);

			lock (_lines)
			{
				_lines.RemoveAll(l => l[0] == title);
				_lines.Add(new string[] { title, key, type, value });
			}
		}

		public void setLive(string title, string value)
		{
			onConsole?.Invoke("CPLLCSDKDisplay.setLive " + title);

			lock (_lines)
				foreach (var line in _lines.FindAll(l => l[0] == title))
					line[3] = value;
		}

		/// <summary>
		/// What the host shows: {title, key, type, value} per line
		/// </summary>
		public List<string[]> Lines
		{
			get { lock (_lines) return _lines.ConvertAll(l => (string[])l.Clone()); }
		}
	}
}
