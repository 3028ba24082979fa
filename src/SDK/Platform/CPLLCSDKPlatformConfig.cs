/*
 * The platform's configuration as the host shows it: the fields it declares (strings, the polling
 * seconds and the options), the values the host applied to them, and which fields an error on a
 * key is reported on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// Configuration builder of a platform
	/// </summary>
	public class CPLLCSDKPlatformConfig
	{
		public const string pollingKey = "pollingSeconds";
		public const string asLightsKey = "asLights";
		public const string nativeSensorsKey = "nativeSensors";
		public const string nativeFansKey = "nativeFans";
		public const string tempScaleKey = "tempScale";

		/// <summary>
		/// One field: its key, title, hint, kind (string, number or option), default and bounds
		/// </summary>
		public class Item
		{
			public string Key { get; set; }
			public string Title { get; set; }
			public string Hint { get; set; }
			public string Kind { get; set; }
			public object Default { get; set; }
			public int Min { get; set; }
			public int Max { get; set; }
			public bool isSecret { get; set; }
			public bool isRequired { get; set; }
		}

		private readonly List<Item> _items = new List<Item>();
		private readonly Dictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();
		private readonly Dictionary<string, string[]> _ties = new Dictionary<string, string[]>();

		public Action<string> onConsole = null;

		/// <summary>
		/// The fields in the order they were declared
		/// </summary>
		public List<Item> Items { get { lock (_items) return _items.ToList(); } }

		private void add(Item item)
		{
			onConsole?.Invoke("CPLLCSDKPlatformConfig.add " + item.Key);

			lock (_items)
			{
				_items.RemoveAll(i => i.Key == item.Key);
				_items.Add(item);
			}
		}

		private Item item(string key)
		{
			lock (_items)
				return _items.FirstOrDefault(i => i.Key == key);
		}

		public void addString(string key, string title, string hint, string value, bool isSecret, bool isRequired)
		{
			add(new Item { Key = key, Title = title, Hint = hint, Kind = "string", Default = value, isSecret = isSecret, isRequired = isRequired });
		}

		/// <summary>
		/// An error on key is reported on each of fields
		/// </summary>
		public void errorsOn(string key, string[] fields)
		{
			onConsole?.Invoke("CPLLCSDKPlatformConfig.errorsOn " + key);

			lock (_ties)
				_ties[key] = fields ?? new string[0];
		}

		public void addPollingSeconds(int value, int min, int max, string title, string key)
		{
			add(new Item { Key = key ?? pollingKey, Title = title, Kind = "number", Default = value, Min = min, Max = max });
		}

		public void addAsLights()
		{
			add(new Item { Key = asLightsKey, Title = "Switches and outlets as lights", Kind = "option", Default = false });
		}

		public void addNativeSensors()
		{
			add(new Item { Key = nativeSensorsKey, Title = "Pair sensors", Kind = "option", Default = true });
		}

		public void addNativeFans()
		{
			add(new Item { Key = nativeFansKey, Title = "Pair fans", Kind = "option", Default = true });
		}

		/// <summary>
		/// The temperature scale option: true is Celsius
		/// </summary>
		public void addTempScale(bool celsius, string key)
		{
			add(new Item { Key = key ?? tempScaleKey, Title = "Temperatures in Celsius", Kind = "option", Default = celsius });
		}

		/// <summary>
		/// Keeps the values the host applied
		/// </summary>
		public void apply(IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke("CPLLCSDKPlatformConfig.apply " + (values == null ? 0 : values.Count));

			lock (_values)
				foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
					_values[value.Key] = value.Value;
		}

		private object value(string key)
		{
			DriverEntityValue? value;

			lock (_values)
				if (_values.TryGetValue(key, out value) && value.HasValue && value.Value.Value != null)
					return value.Value.Value;

			return item(key)?.Default;
		}

		public string getString(string key)
		{
			var v = value(key);

			return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The polling seconds, held within the field's bounds
		/// </summary>
		public int getPollingSeconds(string key)
		{
			var field = item(key ?? pollingKey);
			int seconds;

			if (field == null || !int.TryParse(getString(field.Key), out seconds))
				return field == null ? 0 : (int)field.Default;

			return Math.Max(field.Min, Math.Min(field.Max, seconds));
		}

		private bool getOption(string key)
		{
			bool on;

			return bool.TryParse(getString(key), out on) && on;
		}

		public bool isAsLights() { return getOption(asLightsKey); }

		public bool isNativeSensors() { return getOption(nativeSensorsKey); }

		public bool isNativeFans() { return getOption(nativeFansKey); }

		public bool isCelsius() { return getOption(tempScaleKey); }

		/// <summary>
		/// The keys errorsOn ties fields to
		/// </summary>
		public List<string> tiedKeys() { lock (_ties) return _ties.Keys.ToList(); }

		/// <summary>
		/// The fields an error on key is reported on: the tied ones, else the key itself
		/// </summary>
		public string[] fieldsOf(string key)
		{
			string[] fields;

			lock (_ties)
				return _ties.TryGetValue(key, out fields) ? fields : new string[] { key };
		}
	}
}
