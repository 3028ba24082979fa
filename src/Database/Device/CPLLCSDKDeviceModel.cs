/*
 * The page model of an extension: the flags that shape the page the host shows for a device (what
 * it prompts for, its defaults, whether it has actions and events), its cover type and its title.
 */
namespace SOLNOTEC.Database.Device
{
	/// <summary>
	/// Settings of one extension's page
	/// </summary>
	public class CPLLCSDKDeviceModel
	{
		public bool isExtension { get; set; }
		public bool isTesting { get; set; }
		public bool isSerial { get; set; }
		public bool isDevice { get; set; }
		public string coverType { get; set; } = string.Empty;
		public string uiTitle { get; set; } = string.Empty;
		public bool useSaveState { get; set; } = true;

		public bool hasActions { get; set; }
		public bool hasEvents { get; set; }
		public bool hasUi { get; set; }
		public bool hasClick { get; set; }
		public bool hasTileOnly { get; set; }
		public bool hasPin { get; set; }

		public bool defHome { get; set; }
		public bool defRoom { get; set; }
		public bool defClick { get; set; }
		public bool defFeedback { get; set; }
		public bool defTileOnly { get; set; }

		public bool promptScreen { get; set; }
		public bool promptClick { get; set; }
		public bool promptFields { get; set; }
		public bool promptPin { get; set; }
		public bool promptAuto { get; set; }
		public bool promptAutoSeconds { get; set; }
		public bool promptFeedback { get; set; }
		public bool promptTileOnly { get; set; }
		public bool promptPolling { get; set; }
		public bool promptIcons { get; set; }

		public bool useOnlyFeedback { get; set; }
		public bool forceFeedback { get; set; }
	}
}
