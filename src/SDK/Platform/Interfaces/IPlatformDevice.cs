/*
 * What the platform calls on each paired device, and the category it hands the host with it.
 */
using Crestron.DeviceDrivers.EntityModel;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
	/// <summary>
	/// A device the platform keeps in step
	/// </summary>
	public interface IPlatformDevice
	{
		void Update();

		void updateDevice(SOLNOTECBaseDevice device);

		void onDebuggingStateChange(bool state);

		void Dispose();
	}

	/// <summary>
	/// A paired device with the category the host shows it in
	/// </summary>
	public interface IPlatformExtension : IPlatformDevice
	{
		DeviceUxCategory UxCategory { get; }
	}
}
