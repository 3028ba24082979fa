/*
 * Turns listed SwitchBot entries into driver objects. Each deviceType is normalised to letters and
 * digits in lower case and then compared with the code lists. isBroughtIn decides whether an entry
 * is taken at all, and create picks one driver class for it, checking the kinds in a fixed order.
 * A bot's class depends on its mode, which is read from the status first and then from the listed
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Classifies listed SwitchBot deviceType strings into concrete driver instances.
    /// deviceType strings are stripped of non-alphanumeric characters and lowered before matching.
    /// </summary>
    public static class SwitchBotKinds
    {
        #region Constants

        /// <summary>
        /// Relay kind classes.
        /// </summary>
        public static readonly string[] Relays = { "relay1", "relay2", "relay3", "relay4", "relay5", "relay6", "relay7", "relay8", "dualrelay" };

        /// <summary>
        /// Outlet kind classes.
        /// </summary>
        public static readonly string[] Outlets = { "relay1", "relay2", "relay3", "relay4", "relay5", "relay6" };

        /// <summary>
        /// Light kind classes.
        /// </summary>
        public static readonly string[] Lights = { "light1", "light2", "light3", "light4", "light5", "light6", "light7", "light8" };

        /// <summary>
        /// Light kind classes with colour.
        /// </summary>
        public static readonly string[] Colors = { "light1", "light2", "light3", "light6", "light7", "light8" };

        /// <summary>
        /// Light kind classes with colour temperature.
        /// </summary>
        public static readonly string[] Tunable = { "light1", "light3", "light4", "light5", "light6", "light7", "light8" };

        /// <summary>
        /// Curtain kind classes.
        /// </summary>
        public static readonly string[] Curtains = { "curtain1", "curtain2", "curtain3" };

        /// <summary>
        /// Shade kind classes, curtains included.
        /// </summary>
        public static readonly string[] Shades = { "curtain1", "curtain2", "curtain3", "shade1", "shade2", "Blind Tilt" };

        /// <summary>
        /// Lock kind classes.
        /// </summary>
        public static readonly string[] Locks = { "lock", "lite", "pro", "ultra", "videolock", "apromaxmini", "apromax" };

        /// <summary>
        /// Meter kind classes.
        /// </summary>
        public static readonly string[] Meters = { "hub2", "outdoormeter", "outdoormeterpro", "outdoormetertowel", "datameter", "datameterpluscb3", "datameterplusir", "datameterplusrgbir", "datameterplusdrop" };

        /// <summary>
        /// The Meter Plus code among Meters.
        /// </summary>
        public const string MeterPlus = "datameterplusir";

        /// <summary>
        /// The Meter Plus code with CO2 among Meters.
        /// </summary>
        public const string MeterPlusCO2 = "datameterpluscb3";

        /// <summary>
        /// Fan kind classes.
        /// </summary>
        public static readonly string[] Fans = { "fan1", "Battery Circulator Fan" };

        #endregion

        #region Methods

        /// <summary>
        /// Keeps only letters and digits and lowers them. For example, "Outdoor Meter" becomes
        /// outdoormeter and "Dual-Relay" becomes dualrelay; a null type becomes empty.
        /// </summary>
        public static string norm(string type)
        {
            return new string((type ?? string.Empty).Where<char>(delegate(char c) { return char.IsLetterOrDigit(c); }).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Whether the deviceType matches any of the given codes.
        /// </summary>
        public static bool isAny(string type, params string[] types)
        {
            string normalized = norm(type);

            // The deviceType and each list entry are normalised alike, so "Blind Tilt" matches
            // blindtilt; an empty list returns false.
            return types.Any<string>(delegate(string entry) { return norm(entry) == normalized; });
        }

        /// <summary>
        /// Whether an entry of the registry is brought inside automatically: every known kind,
        /// except a grouped shade whose second flag is reported as false.
        /// </summary>
        public static bool isBroughtIn(string type, JObject listed)
        {
            // Shades includes the curtain codes, so curtains go through this grouping check as
            // well.
            if (isAny(type, Shades))
            {
                bool? grouped = SwitchBotJson.flag(listed?["shadeFlag1"]);

                // A missing or unreadable shadeFlag1 counts as false, so the second flag is read
                // only when the first one reads true.
                if (grouped.GetValueOrDefault())
                {
                    grouped = SwitchBotJson.flag(listed?["shadeFlag2"]);

                    // Only an explicit false excludes the entry. For example, true then false
                    // returns false, while true then absent goes on to the kind check.
                    if (grouped.HasValue && !grouped.Value)
                    {
                        return false;
                    }
                }
            }

            // Any other entry is brought in only when its type is in one of the kind lists or is
            // one of the single codes; an unknown type returns false.
            return isAny(type, Relays) || isAny(type, Lights) || isAny(type, Shades) || isAny(type, Locks) || isAny(type, Meters) || isAny(type, Fans) || isAny(type, "bot", "motion", "contact", "water", "presence", "garage");
        }

        /// <summary>
        /// Builds the driver instances a listed device yields: a dual relay yields two relays,
        /// everything else at most one device.
        /// </summary>
        public static List<ISwitchBotDevice> create(SOLNOTECSwitchBot owner, JObject listed, JObject status)
        {
            string type = SwitchBotJson.text(listed?["deviceType"]);

            List<ISwitchBotDevice> result = new List<ISwitchBotDevice>();

            // Checked before Relays, which also lists dualrelay, so a dual relay yields two relays
            // on channels 1 and 2 and not one relay on channel 0.
            if (isAny(type, "dualrelay"))
            {
                result.Add(new SwitchBotRelay(owner, listed, 1));
                result.Add(new SwitchBotRelay(owner, listed, 2));
            }
            else if (isAny(type, "bot"))
            {
                // The mode comes from the status when it is there, and otherwise from the listed
                // entry. A mode found in neither reads as empty text.
                string mode = SwitchBotJson.text(SwitchBotJson.field(status, listed, "mode"));

                // With no mode known the bot yields no device, so the result list for this entry
                // is empty.
                if (mode == string.Empty)
                {
                    return result;
                }

                // switchMode, in any case, makes the bot a relay; every other mode makes it a
                // press button.
                if (mode.Equals("switchMode", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new SwitchBotRelay(owner, listed, 0));
                }
                else
                {
                    result.Add(new SwitchBotButton(owner, listed));
                }
            }
            else if (isAny(type, Relays))
            {
                // Reached only for relay codes other than dualrelay, and each becomes one relay on
                // channel 0.
                result.Add(new SwitchBotRelay(owner, listed, 0));
            }
            else if (isAny(type, Lights))
            {
                result.Add(new SwitchBotLight(owner, listed));
            }
            else if (isAny(type, Shades))
            {
                // The curtain codes are part of Shades, so curtains are built as shades too.
                result.Add(new SwitchBotShade(owner, listed));
            }
            else if (isAny(type, Locks))
            {
                result.Add(new SwitchBotLock(owner, listed));
            }
            else if (isAny(type, Fans))
            {
                result.Add(new SwitchBotFan(owner, listed));
            }
            else if (isAny(type, "garage"))
            {
                result.Add(new SwitchBotGarage(owner, listed));
            }
            else if (isAny(type, Meters))
            {
                // Meters carry no sensor kind; the single codes below each pick the matching
                // SwitchBotSensorKind.
                result.Add(new SwitchBotReadings(owner, listed, SwitchBotSensorKind.none));
            }
            else if (isAny(type, "motion"))
            {
                result.Add(new SwitchBotReadings(owner, listed, SwitchBotSensorKind.motion));
            }
            else if (isAny(type, "presence"))
            {
                result.Add(new SwitchBotReadings(owner, listed, SwitchBotSensorKind.presence));
            }
            else if (isAny(type, "contact"))
            {
                result.Add(new SwitchBotReadings(owner, listed, SwitchBotSensorKind.contact));
            }
            else if (isAny(type, "water"))
            {
                result.Add(new SwitchBotReadings(owner, listed, SwitchBotSensorKind.water));
            }

            // A type that matches no branch returns the empty list.
            return result;
        }
        #endregion
    }
}
