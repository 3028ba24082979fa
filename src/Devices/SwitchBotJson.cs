/*
 * Reads JSON tokens without throwing on unexpected shapes. text turns any scalar into
 * invariant-culture text and any other token into an empty string. number and flag parse that text
 * and return null when it does not fit. field looks a name up in a status object first and then
 * falls back to the listed entry.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Defensive readers for SwitchBot payloads. Getters fold tokens of an unexpected shape
    /// to a fallback instead of throwing.
    /// </summary>
    public static class SwitchBotJson
    {
        #region Methods

        /// <summary>
        /// The token as text, whatever its JSON shape.
        /// </summary>
        public static string text(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
            {
                return string.Empty;
            }

            // Objects and arrays have no single scalar value, so they read as empty, not as their
            // JSON text.
            if (t.Type == JTokenType.Object || t.Type == JTokenType.Array)
            {
                return string.Empty;
            }

            // The invariant culture writes numbers such as 21.5 with a dot, and number parses them
            // with the same culture.
            return Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// The token as a number, or null when it is not numeric.
        /// </summary>
        public static double? number(JToken t)
        {
            string value = text(t);

            double result;

            // Empty text returns null before any parsing, so a missing field never turns into 0.
            if (value == string.Empty || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// The token as True/False, or null when it is neither.
        /// </summary>
        public static bool? flag(JToken t)
        {
            string value = text(t).ToLowerInvariant();

            // Matching is done on lowered text, so True, 1 and YES all read as true. Any other
            // text, such as 2, gives null.
            if (value == "true" || value == "1" || value == "yes")
            {
                return true;
            }

            if (value == "false" || value == "0" || value == "no")
            {
                return false;
            }

            return null;
        }

        /// <summary>
        /// A status field, falling back to the /devices entry.
        /// </summary>
        public static JToken field(JObject status, JObject listed, string name)
        {
            JToken result = status?[name];

            // Only a missing key falls through to the listed entry; a key that is present with a
            // JSON null value is returned as it is.
            if (result == null)
            {
                if (listed == null)
                {
                    return null;
                }

                result = listed[name];
            }

            return result;
        }
        #endregion
    }
}
