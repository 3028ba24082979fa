/*
 * A bounded value with a step, and a linear scale between a device's own range and 0..1.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A value with its bounds and step, for example a fan speed of 1-100.
    /// </summary>
    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// Maps a device's range onto 0..1 and back.
    /// </summary>
    public class SOLNOTECScale
    {
        public double deviceMin { get; set; }
        public double deviceMax { get; set; }

        /// <summary>
        /// A device value as a fraction of the range: deviceMin gives 0, deviceMax gives 1.
        /// </summary>
        public double fromDevice(double value)
        {
            return (value - deviceMin) / (deviceMax - deviceMin);
        }

        /// <summary>
        /// A fraction as the nearest device value.
        /// </summary>
        public double toDevice(double fraction)
        {
            return Math.Round(deviceMin + fraction * (deviceMax - deviceMin));
        }
    }
}
