/*
 * The delegates an extension reports through, and the contract of an SDK page: the attributes,
 * actions and events it builds, its initialization and its update.
 */
using System;

namespace SOLNOTEC.SDK.Definitions
{
	/// <summary>
	/// A line of console text.
	/// </summary>
	public delegate void sendString(string text);

	/// <summary>
	/// An exception with the area it came from.
	/// </summary>
	public delegate void sendException(string area, Exception ex);

	/// <summary>
	/// An SDK page built for a paired device
	/// </summary>
	public interface ICPLLCDevice
	{
		void RetrieveAttributes();

		void handleInitialization();

		void update();
	}

	/// <summary>
	/// The actions and events of an SDK page
	/// </summary>
	public interface ICPLLCDeviceExtension
	{
		void establishActions();

		void establishEvents();
	}
}
