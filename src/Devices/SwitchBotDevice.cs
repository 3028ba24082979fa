/*
 * Holds the steps every SwitchBot driver type shares. establish fills identity from a /devices
 * entry during construction. Each driver's apply calls available and then version on every
 * response, and drivers that report a level also call battery. All reads go through the
 * SwitchBotJson helpers, so a missing or oddly typed field gives empty text or null and does not
 * throw.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Shared behaviour for the SwitchBot type drivers: registry listing, availability from
    /// the registry flag or an error code, and version extraction.
    /// </summary>
    public static class SwitchBotDevice
    {
        #region Methods

        /// <summary>
        /// Fills the identity and registry fields from a /devices entry.
        /// </summary>
        public static void establish(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, SOLNOTECSwitchBot owner, JObject listed)
        {
            owner.onConsole?.Invoke("SwitchBotDevice.establish " + SwitchBotJson.text(listed?["deviceId"]));

            device.ID = SwitchBotJson.text(listed?["deviceId"]);
            device.Name = SwitchBotJson.text(listed?["deviceName"]);
            // Model holds the raw deviceType; the drivers copy it into Type and normalise it
            // before matching it against the kind lists.
            device.Model = SwitchBotJson.text(listed?["deviceType"]);
            device.Manufacturer = SOLNOTECSwitchBot.Manufacturer;
            device.Address = owner.Address;

            // SwitchBotJson.text returns empty for a missing name, so an unnamed device is
            // labelled with its deviceType.
            if (device.Name == string.Empty)
            {
                device.Name = device.Model;
            }
        }

        /// <summary>
        /// Sets availability from the registry and the request outcome. Status-less requests
        /// keep the previous value.
        /// </summary>
        public static void available(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, JObject listed, JObject status, int code)
        {
            device.onConsole?.Invoke(string.Format("SwitchBotDevice.available {0}, code: {1}", device.ID, code));

            if (listed != null)
            {
                string name = SwitchBotJson.text(listed["deviceName"]);

                int index = device.ID.IndexOf(':');

                if (name != string.Empty)
                {
                    // When the ID contains a colon, the part after the first colon is added to the
                    // name. For example, the name Porch with the ID abc:2 gives Porch_2. IDs
                    // without a colon keep the plain name, and an empty name leaves the current
                    // one in place.
                    device.Name = index < 0 ? name : name + "_" + device.ID.Substring(index + 1);
                }

                bool? offline = SwitchBotJson.flag(listed["offline"]);

                if (offline.HasValue && offline == true)
                {
                    device.isAvailable = false;
                    return;
                }
            }

            // Checked before the status test, so these codes mark the device unavailable even when
            // the request carries no status.
            if (code == SOLNOTECSwitchBot.cOffline || code == SOLNOTECSwitchBot.cHubOffline)
            {
                device.isAvailable = false;
                return;
            }

            // With no status, and neither the listed flag nor the code deciding, availability
            // keeps its previous value.
            if (status == null)
            {
                return;
            }

            // Compared case-insensitively; a missing status field reads as empty and does not
            // match.
            if (SwitchBotJson.text(status["status"]).Equals("noReply", StringComparison.OrdinalIgnoreCase))
            {
                device.isAvailable = false;
                return;
            }

            bool? absent = SwitchBotJson.flag(status["isAbsent"]);

            if (absent.HasValue && absent == true)
            {
                device.isAvailable = false;
                return;
            }

            // Reached only when no earlier check has ruled the device unavailable.
            device.isAvailable = true;
        }

        /// <summary>
        /// Stores the firmware version when the status carries one.
        /// </summary>
        public static void version(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device, JObject status)
        {
            device.onConsole?.Invoke("SwitchBotDevice.version " + device.ID);

            var value = SwitchBotJson.text(status?["version"]);

            // An absent or null version leaves the stored firmware version as it was; it is never
            // cleared.
            if (value != string.Empty)
            {
                device.FirmwareVersion = value;
            }
        }

        /// <summary>
        /// Battery percent clamped to 0-100, or null when unreported.
        /// </summary>
        public static long? battery(JObject status)
        {
            double? value = SwitchBotJson.number(status?["battery"]);

            if (!value.HasValue)
            {
                return null;
            }

            // Rounded and then clamped. For example, 100.6 rounds to 101 and clamps to 100, and -3
            // clamps to 0. Math.Round uses banker's rounding, so 42.5 gives 42.
            return (long)Math.Max(0, Math.Min(100, Math.Round(value.Value)));
        }
        #endregion
    }
}
