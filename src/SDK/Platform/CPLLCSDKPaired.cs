/*
 * The paired extensions the platform hands the host, one class per kind of device. Each keeps its
 * device model in pairedDevice, through which the host drives the device (pairedDevice.set*), and
 * the category the host shows it in. Native kinds use nativeSettings with their cover type; the
 * button list uses pageSettings and builds its page when the host applies it.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// A paired extension that keeps its device model
	/// </summary>
	public class CPLLCSDKPaired<T> : CPLLCSDKPlatformExtension, IPlatformExtension where T : SOLNOTECBaseDevice
	{
		/// <summary>
		/// Native when coverType is given, else a page with actions and events
		/// </summary>
		protected CPLLCSDKPaired(CPLLCSDKPlatform owner, T device, bool testing, DeviceUxCategory category, string coverType)
			: base(owner, device.ID)
		{
			Device = device;
			UxCategory = category;
			isTesting = testing;
			Settings.isTesting = testing;

			if (coverType != null)
				nativeSettings(coverType);
			else
				pageSettings();
		}

		/// <summary>
		/// The device model the host drives: the extension's Device
		/// </summary>
		public T pairedDevice { get { return (T)Device; } }

		public override void updateDevice(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(_module + " updateDevice " + device?.ID);

			var paired = device as T;

			if (paired == null)
				return;

			Device = paired;
		}

		public override string ToString()
		{
			return pairedDevice.ToString();
		}
	}

	public class CPLLCSDKPairedLight : CPLLCSDKPaired<SOLNOTECLightDevice>
	{
		public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing, string coverType)
			: base(owner, device, testing, DeviceUxCategory.Lighting, coverType ?? "light")
		{
		}
	}

	public class CPLLCSDKPairedLock : CPLLCSDKPaired<SOLNOTECLockDevice>
	{
		public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing)
			: base(owner, device, testing, DeviceUxCategory.Lock, "lock")
		{
		}
	}

	public class CPLLCSDKPairedShade : CPLLCSDKPaired<SOLNOTECCoverDevice>
	{
		public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing, bool hasTransition, bool hasPosition)
			: base(owner, device, testing, DeviceUxCategory.Shade, "shade")
		{
			this.hasTransition = hasTransition;
			this.hasPosition = hasPosition;
		}

		/// <summary>
		/// Whether the host shows the shade opening and closing, and a position
		/// </summary>
		public bool hasTransition { get; private set; }

		public bool hasPosition { get; private set; }
	}

	public class CPLLCSDKPairedEntry : CPLLCSDKPaired<SOLNOTECCoverDevice>
	{
		public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing)
			: base(owner, device, testing, DeviceUxCategory.GarageDoor, "garagedoor")
		{
		}
	}

	public class CPLLCSDKPairedFan : CPLLCSDKPaired<SOLNOTECFanDevice>
	{
		public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing)
			: base(owner, device, testing, DeviceUxCategory.Fan, "fan")
		{
		}
	}

	public class CPLLCSDKPairedOutlet : CPLLCSDKPaired<SOLNOTECRelayDevice>
	{
		public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing)
			: base(owner, device, testing, owner._config().isAsLights() ? DeviceUxCategory.Lighting : DeviceUxCategory.Outlet, "outlet")
		{
		}
	}

	public class CPLLCSDKPairedSwitch : CPLLCSDKPaired<SOLNOTECRelayDevice>
	{
		/// <summary>
		/// The texts and icons are what the host shows for on and off; null leaves the host's own
		/// </summary>
		public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string coverType, string uiTitle, string onText, string offText, string onIcon, string offIcon, bool isMomentary)
			: base(owner, device, testing, owner._config().isAsLights() ? DeviceUxCategory.Lighting : DeviceUxCategory.Switch, coverType ?? "switch")
		{
			if (uiTitle != null)
				Settings.uiTitle = uiTitle;

			this.onText = onText;
			this.offText = offText;
			this.onIcon = onIcon;
			this.offIcon = offIcon;
			this.isMomentary = isMomentary;
		}

		public string onText { get; private set; }
		public string offText { get; private set; }
		public string onIcon { get; private set; }
		public string offIcon { get; private set; }
		public bool isMomentary { get; private set; }
	}

	public class CPLLCSDKPairedSensor : CPLLCSDKPaired<SOLNOTECSensorDevice>
	{
		/// <summary>
		/// The texts are what the host shows for each reading; null leaves the host's own
		/// </summary>
		public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, SOLNOTECSensorKind kind, string coverType, string uiTitle, string openText, string closedText, string temperatureText, string humidityText, string lightText)
			: base(owner, device, testing, DeviceUxCategory.Sensor, coverType ?? "sensor")
		{
			sensorKind = kind;

			if (uiTitle != null)
				Settings.uiTitle = uiTitle;

			this.openText = openText;
			this.closedText = closedText;
			this.temperatureText = temperatureText;
			this.humidityText = humidityText;
			this.lightText = lightText;
		}

		/// <summary>
		/// What the sensor's open flag tells the host
		/// </summary>
		public SOLNOTECSensorKind sensorKind { get; private set; }

		public string openText { get; private set; }
		public string closedText { get; private set; }
		public string temperatureText { get; private set; }
		public string humidityText { get; private set; }
		public string lightText { get; private set; }

		/// <summary>
		/// The temperature in the scale the platform's option chose, from the model's Celsius
		/// </summary>
		public double temperature
		{
			get
			{
				var celsius = pairedDevice.temperature;

				return getPlatform()._config().isCelsius() ? celsius : celsius * 9 / 5 + 32;
			}
		}
	}

	public class CPLLCSDKPairedButtonList : CPLLCSDKPaired<SOLNOTECListButtonsDevice>
	{
		private readonly string _item;
		private readonly string[] _modes;
		private readonly string _mode;
		private readonly int _number;

		/// <summary>
		/// With modes the page is an interlocked list, starting at mode; rows are the buttons' labels
		/// </summary>
		public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string[] modes, string mode, int number, bool testing, List<string[]> rows)
			: base(owner, device, testing, DeviceUxCategory.ButtonList, null)
		{
			_item = item;
			_modes = modes;
			_mode = mode;
			_number = number;
			this.rows = rows ?? new List<string[]>();
		}

		public List<string[]> rows { get; private set; }

		/// <summary>
		/// The page, built when the host applies the extension
		/// </summary>
		public CPLLCSDKDeviceButtonList page { get; private set; }

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return applyPaired(pairedDevice, action, stepId, values, () =>
			{
				var list = _modes == null ? new CPLLCSDKDeviceButtonList(this, pairedDevice, _item, _number) : new CPLLCSDKDeviceListInterlock(this, pairedDevice, _item, _number);

				list.onConsole = onConsole;
				page = list;

				applyPage(list, pairedDevice);

				if (_mode != null)
					(list as CPLLCSDKDeviceListInterlock)?.setMode(_mode);
			});
		}
	}
}
