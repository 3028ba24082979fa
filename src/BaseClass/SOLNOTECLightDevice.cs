/*
 * The light model: level I (0..1), hue H (degrees 0..360), saturation S (0..1), colour
 * temperature T (kelvin) and the RGB triple the colour is sent as. RGBtoHSV and HSVtoRGB convert
 * between R, G, B (0..255) and H, S, I on the light's own fields. The set operations are what the
 * host calls; a device kind overrides them to send its commands.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A light with level, colour and colour temperature.
    /// </summary>
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        #region Properties

        public double I { get; set; }
        public double H { get; set; }
        public double S { get; set; }
        public int T { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.cct;

        public bool isDimmable { get; set; }
        public bool isColor { get; set; }
        public bool isCCT { get; set; }
        public SOLNOTECRange cct { get; set; } = new SOLNOTECRange { min = 2700, max = 6500, step = 1 };
        public bool hasIntRamp { get; set; }
        public bool hasCCTRamp { get; set; }

        #endregion

        #region Conversion

        /// <summary>
        /// Sets H, S and I from R, G and B.
        /// </summary>
        public static void RGBtoHSV(SOLNOTECLightDevice light)
        {
            light.onConsole?.Invoke(string.Format("SOLNOTECLightDevice.RGBtoHSV {0}:{1}:{2}", light.R, light.G, light.B));

            double r = Math.Max(0, Math.Min(255, light.R)) / 255.0;
            double g = Math.Max(0, Math.Min(255, light.G)) / 255.0;
            double b = Math.Max(0, Math.Min(255, light.B)) / 255.0;
            double max = Math.Max(r, Math.Max(g, b));
            double delta = max - Math.Min(r, Math.Min(g, b));
            double h = 0;

            if (delta > 0)
            {
                if (max == r)
                    h = 60 * (((g - b) / delta + 6) % 6);
                else if (max == g)
                    h = 60 * ((b - r) / delta + 2);
                else
                    h = 60 * ((r - g) / delta + 4);
            }

            light.H = h;
            light.S = max > 0 ? delta / max : 0;
            light.I = max;
        }

        /// <summary>
        /// Sets R, G and B from H, S and I.
        /// </summary>
        public static void HSVtoRGB(SOLNOTECLightDevice light)
        {
            light.onConsole?.Invoke(string.Format("SOLNOTECLightDevice.HSVtoRGB {0}, {1}, {2}", light.H, light.S, light.I));

            double h = ((light.H % 360) + 360) % 360;
            double s = Math.Max(0, Math.Min(1, light.S));
            double v = Math.Max(0, Math.Min(1, light.I));
            double c = v * s;
            double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
            double r = 0, g = 0, b = 0;

            switch ((int)(h / 60))
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }

            light.R = (int)Math.Round((r + v - c) * 255);
            light.G = (int)Math.Round((g + v - c) * 255);
            light.B = (int)Math.Round((b + v - c) * 255);
        }

        #endregion

        #region Operations

        public virtual void setOn() { onConsole?.Invoke("SOLNOTECLightDevice.setOn " + ID); }
        public virtual void setOff() { onConsole?.Invoke("SOLNOTECLightDevice.setOff " + ID); }
        public virtual void setI() { onConsole?.Invoke("SOLNOTECLightDevice.setI " + ID); }
        public virtual void setH() { onConsole?.Invoke("SOLNOTECLightDevice.setH " + ID); }
        public virtual void setS() { onConsole?.Invoke("SOLNOTECLightDevice.setS " + ID); }
        public virtual void setHSV() { onConsole?.Invoke("SOLNOTECLightDevice.setHSV " + ID); }
        public virtual void setT() { onConsole?.Invoke("SOLNOTECLightDevice.setT " + ID); }
        public virtual void setTV() { onConsole?.Invoke("SOLNOTECLightDevice.setTV " + ID); }

        #endregion
    }
}
