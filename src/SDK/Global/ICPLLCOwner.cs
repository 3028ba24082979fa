/*
 * What an SDK page needs of the extension that owns it: the page model, a way to report, and a
 * way to tell the host that the page's state changed.
 */
using System;

using SOLNOTEC.Database.Device;

namespace SOLNOTEC.SDK.Global
{
	/// <summary>
	/// The owner of an SDK page
	/// </summary>
	public interface ICPLLCOwner
	{
		CPLLCSDKDeviceModel Settings { get; }

		void onUpdate();

		void onException(string area, Exception ex);
	}
}
