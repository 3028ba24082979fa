/*
 * Driver entry point for the cloud account. The constructor declares token and secret fields, a
 * polling interval, and native light, sensor, fan and temperature options. When a link step
 * applies without errors, _deviceSetup creates the shared API client once, checks the login and
 * starts device discovery in the background. Each discovered device comes back through _deviceAdd,
 * is mapped by its concrete type to a paired extension and registered with the platform; pairAgain
 * uses the same mapping. A lock keeps client creation and Dispose apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel;

using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.SwitchBot.Platform
{
	public class Platform : CPLLCSDKPlatform
	{
		/// <summary>
		/// Static, so every platform instance hands the same descriptor object to the base
		/// constructor.
		/// </summary>
		private static SOLNOTECBaseDevice _descriptor = new SOLNOTECBaseDevice { Name = av.my(-52962055), URL = av.my(-52962166) };

		private SOLNOTECSwitchBot _api;

		/// <summary>
		/// Set only by Dispose and checked under _lock, so no client is created after disposal.
		/// </summary>
		private volatile Boolean _disposed;

		private readonly object _lock = new object();
       
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
 			: base(args, resources, _descriptor, av.my(-52962011), av.my(-52962099))
        {
            try
            {
				// The configuration layout is declared here; if it fails the error is reported and
				// the object is still created.
				_startAll();
            }

            catch (Exception ex)
            {
                onException(av.my(-52962083), ex);
            }
        }

        public override void Dispose()
		{
			onConsole?.Invoke(av.my(-52962122));

			// Taking the lock waits for any _deviceSetup that is creating the client, so the _api
			// disposed below is the final one.
			lock (_lock)
				_disposed = true;	// allows device code to continue but not wipe out the single threaded functions...

            _api?.Dispose();

			base.Dispose();
        }

        protected override void handleDebug()
		{
			onConsole?.Invoke(av.my(-52962218));

			base.handleDebug();

			// The client holds its own console delegate, so it gets the current one again after
			// debug handling.
			_api?.setConsole(onConsole);
		}

		private void _startAll()
		{
			onConsole?.Invoke(av.my(-52962190));

			beginPlatform(true);

			_config().addString(av.my(-53019534), av.my(-52962266), av.my(-52962246), string.Empty, false, false);	// token as a serial, etc...
			_config().addString(av.my(-52962398), av.my(-52962379), av.my(-52962492), string.Empty, false, false);	// secret...

			// An error on the token step is tied to both the token and the secret fields.
			_config().errorsOn(av.my(-53019534), new string[] { av.my(-53019534), av.my(-52962398) });

			// Polling defaults to 300 seconds, bounded to 60 through 3600.
			_config().addPollingSeconds(SOLNOTECSwitchBot.cDefault, SOLNOTECSwitchBot.cMinimum, 3600, av.my(-52962558), null);

			_config().addAsLights();
			_config().addNativeSensors();
			_config().addNativeFans();
			_config().addTempScale(true, null);

			endPlatform();
		}

		#region configuration

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke(string.Format(av.my(-52962780), av.my(-52962011), action, stepId));

			try
			{
				if (stepId == av.my(-53022543))
					return null;

				base.ApplyConfigurationItems(action, stepId, values);

				// True only when action is the enum's default value. _deviceSetup treats true as a
				// full setup and false as an update.
				var all = (action == default(DataDrivenConfigurationController.ApplyConfigurationAction));

				// Devices are set up only on the link step, and only if applying produced no
				// errors.
				if (isLinkStep(action, stepId) && (_errors().Count == 0))
					_deviceSetup(all);
			}

			catch (Exception ex)
			{
				onException(av.my(-52962858), ex);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// main device creation point for login and setup of platform/devices, using all(start/update) to allow the same setup for updating ourselves including the options/etc...
		/// </summary>
		/// <param name="all"></param>
		private void _deviceSetup(bool all)
		{
			onConsole?.Invoke(string.Format(av.my(-52962938), av.my(-52962011), all));

			// Missing values become empty and whitespace is trimmed, so a blank field counts as
			// empty below.
			var token = (_config().getString(av.my(-53019534)) ?? string.Empty).Trim();

			var secret = (_config().getString(av.my(-52962398)) ?? string.Empty).Trim();

			var seconds = _config().getPollingSeconds(null);

			// Token, secret and polling seconds form one key, so changing any of them relinks,
			// while reapplying the same values skips discovery.
			var key = String.Format(av.my(-53058098), token, secret, seconds);

			try
			{
				SOLNOTECSwitchBot api;

				lock (_lock)
				{
					if (_disposed)
						return;
					
					// Checked before the client exists, so missing credentials never create one.
					if ((token == String.Empty) || (secret == String.Empty))
					{
						invalidOption(av.my(-53019534), av.my(-52962883));

						return;
					}

					// Created once and reused; later calls with new credentials only pass them to
					// checkLogin.
					if (_api == null)
					{
						_api = new SOLNOTECSwitchBot();

						var fillIns = new FillIns(System.Reflection.Assembly.GetExecutingAssembly(), av.my(-52962099));

						// The API address can be overridden by a parameter read from the executing
						// assembly, falling back to the client's default.
						_api.apiUrl = fillIns.getParameter(av.my(-52962975), _api.apiUrl);

						_api.onException = onException;

						_api.onError = _deviceError;

						_api.onAdd = _deviceAdd;

						_api.onUpdate = onUpdate;

						_api.onEnd = onEnd;

						_api.setConsole(onConsole);
					}

					// Copied to a local so the network calls below run outside the lock.
					api = _api;
				}

				var auth = api.checkLogin(token, secret);

				// Only an explicit false marks the token invalid; a null result carries on. After
				// an invalid token a full setup still goes on to discovery, but an update stops
				// here.
				if ((auth != null) && (auth == false))
				{
					invalidToken();

					if (all == false) // meaning a firmware change...
						return;
				}

				if (key == linkedKey)
					return;

				linkInBackground(key, () => { api.pollingSeconds = seconds; api.Link(token, secret); });
			}

			catch (Exception ex)
			{
				onException(av.my(-52962956), ex);
			}
		}

		private void _deviceError(string urlPath)
		{
			onConsole?.Invoke(av.my(-52963031));

			onError(urlPath); // something wrong with api URL...
		}

		private void _deviceAdd(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(av.my(-52963134) + device.ID + av.my(-53047390) + device.Name + av.my(-53041456) + device.GetType().Name);

			try
			{
				if (filterPairedDevice(device))
					return;

				var pair = _createPair(device);

				// Device types with no mapping in _createPair return null and are skipped.
				if (pair == null)
					return;

				this.establishPairedDevice(pair, device, pair.UxCategory);
			}

			catch (Exception ex)
			{
				onException(av.my(-52963073), ex);
			}
		}

		private IPlatformExtension _createPair(SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(av.my(-52963171) + device.ID);

			// The first matching case wins, so a type derived from another listed type takes
			// whichever case comes first.
			switch (device)
			{
				case SwitchBotLight light:
					return new CPLLCSDKPairedLight(this, light, _testing(), null);

				case SwitchBotLock mlock:
					return new CPLLCSDKPairedLock(this, mlock, _testing());

				case SwitchBotShade shade:
					return new CPLLCSDKPairedShade(this, shade, _testing(), true, shade.hasPosition);

				case SwitchBotGarage garage:
					return new CPLLCSDKPairedEntry(this, garage, _testing());

				case SwitchBotFan fan:
					return new CPLLCSDKPairedFan(this, fan, _testing());

				case SwitchBotReadings sensor:
					return new CPLLCSDKPairedSensor(this, sensor, _testing(), _sensorKind(sensor.Kind), null, null, null, null, null, null, null);

				case SwitchBotButton button:
					// Button devices get a category minimum of 1 and scenes 50, before the clamp
					// in _buttonList.
					return _buttonList(button, av.my(-52953269), button.Names(), catMin: 1);

				case SwitchBotScenes scene:
					return _buttonList(scene, av.my(-52963137), scene.Names(), catMin: 50);

				case SwitchBotRelay relay:
					if (relay.Category == SOLNOTECSwitchCat.Relay)
						return new CPLLCSDKPairedOutlet(this, relay, _testing());

					return new CPLLCSDKPairedSwitch(this, relay, _testing(), null, null, null, null, null, null, false);
			}

			return null;
		}

		private IPlatformExtension _buttonList(SOLNOTECListButtonsDevice device, string uiTitle, List<string> buttons, int catMin)
		{
			onConsole?.Invoke(string.Format(av.my(-52963149), av.my(-52962011), device.ID, uiTitle, buttons.Count));

			// The category count is clamped between 1 and the number of buttons: 3 scenes with
			// catMin 50 give 3, and an empty list still gives 1. Each name becomes a one-element
			// row, saved state is off and the page title is the device name.
			return new CPLLCSDKPairedButtonList(this, device, uiTitle, null, null, Math.Max(1, Math.Min(catMin, buttons.Count)), _testing(), buttons.Select(b => new string[] { b }).ToList()) { Settings = { useSaveState = false, uiTitle = device.Name } };
		}

		private static SOLNOTECSensorKind _sensorKind(SwitchBotSensorKind kind)
		{
			switch (kind)
			{
				// Motion and presence both map to occupancy; any kind not listed maps to none.
				case SwitchBotSensorKind.contact:
					return SOLNOTECSensorKind.contactClosure;

				case SwitchBotSensorKind.motion:
					return SOLNOTECSensorKind.occupancy;

				case SwitchBotSensorKind.presence:
					return SOLNOTECSensorKind.occupancy;

				case SwitchBotSensorKind.water:
					return SOLNOTECSensorKind.water;
			}

			return SOLNOTECSensorKind.none;
		}
		#endregion

		protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
		{
			onConsole?.Invoke(av.my(-52963243) + device.ID);

			// The old extension is not used; a fresh one is built from the device's current type.
			return _createPair(device);
		}
	}
}
