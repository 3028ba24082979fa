/*
 * The UI list of a button-list page: the item its buttons are named after, how many there are,
 * the first index they are numbered from and the cover type of the page. The interlocked list keeps
 * one option current at a time.
 */
using System;

using SOLNOTEC.SDK.Global;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A list of buttons on a page
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		public Action<string> onConsole = null;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int first, string item, int number)
		{
			Owner = owner;
			this.coverType = coverType ?? string.Empty;
			this.first = first;
			this.item = item;
			this.number = number;
		}

		public ICPLLCOwner Owner { get; private set; }
		public string coverType { get; private set; }
		public int first { get; private set; }
		public string item { get; private set; }
		public int number { get; private set; }
	}

	/// <summary>
	/// A button list of which one option is current
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		private string _current = string.Empty;

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int first, string item, int number)
			: base(owner, coverType, first, item, number)
		{
		}

		public string Current { get { return _current; } }

		/// <summary>
		/// Makes the mode current, and tells the owner when it changed
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("CPLLCSDKExtensionUIListInterlock.setMode " + mode);

			mode = mode ?? string.Empty;

			if (mode == _current)
				return;

			_current = mode;

			Owner?.onUpdate();
		}
	}
}
