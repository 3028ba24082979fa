/*
 * Models a dimmable light whose colour and colour-temperature support depend on its kind. apply
 * turns a status into the on state, the level, and either an HSV colour or a temperature. It
 * chooses between colour and temperature by which reading changed since the last call, and rgb and
 * lastTemperature keep those previous readings. Commands set local state and send through the
 * owner, while lastI keeps the last non-zero level so that switching on restores it. setHSV and
 * setTV send the colour or temperature and then call setI.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A SwitchBot light. The last on-level is kept and restored when the light is switched
    /// on; colour and colour temperature are taken from the status.
    /// </summary>
    public class SwitchBotLight : SOLNOTECLightDevice, ISwitchBotDevice
    {
        #region ISwitchBotDevice

        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The last non-zero level on a 0 to 1 scale, starting at full. apply and setI update it,
        /// and setOn restores it.
        /// </summary>
        private double lastI = 1;

        /// <summary>
        /// Builds a light from a listed entry and declares its characteristics from the kind.
        /// </summary>
        public SwitchBotLight(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;

            SwitchBotDevice.establish(this, owner, listed);

            DeviceId = ID;
            Type = Model;

            isDimmable = true;
            isColor = SwitchBotKinds.isAny(Type, SwitchBotKinds.Colors);
            isCCT = SwitchBotKinds.isAny(Type, SwitchBotKinds.Tunable);
            // Temperatures are clamped to 2700-6500 both when read from a status and when sent.
            cct = new SOLNOTECRange { min = 2700, max = 6500, step = 1 };
            hasIntRamp = false;
            hasCCTRamp = false;

            isInitialized = true;
        }
        #endregion

        public SOLNOTECBaseDevice asBase
        {
            get { return this; }
        }

        public override string ToString()
        {
            return string.Format("SwitchBotLight: ID: {0}, Name: {1}, On: {2}, I: {3}, Mode: {4}, H: {5}, S: {6}, T: {7}, Available: {8}", ID, Name, isOn, I, Mode, H, S, T, isAvailable);
        }

        public bool isMoving
        {
            get { return false; }
        }

        #region Methods

        /// <summary>
        /// The last valid colour text, null until a colour has been seen; apply compares the next
        /// colour with it to tell whether the colour changed.
        /// </summary>
        private string rgb;
        /// <summary>
        /// The last positive temperature reading, used in the same way to tell whether the
        /// temperature changed.
        /// </summary>
        private double? lastTemperature;

        /// <summary>
        /// Applies a /status and/or /devices enumeration response.
        /// </summary>
        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("SwitchBotLight.apply " + ID);

            try
            {
                SwitchBotDevice.available(this, listed, status, code);

                if (status == null)
                {
                    return;
                }

                SwitchBotDevice.version(this, status);

                bool? on = SwitchBotJson.flag(status["power"]);
                double? brightness = SwitchBotJson.number(status["brightness"]);

                // Brightness arrives on a 0-100 scale, so 40 gives lastI 0.4. A reading of 0
                // leaves lastI alone, so the next switch-on restores the previous level.
                if (brightness.HasValue && brightness.Value > 0)
                {
                    lastI = Math.Min(1, brightness.Value / 100);
                }

                if (on.HasValue)
                {
                    isOn = on.Value;
                }

                // The level shown is lastI while the light is on and 0 while it is off, so an off
                // light still keeps its level.
                I = isOn ? lastI : 0;

                double? temperature = SwitchBotJson.number(status["colorTemperature"]);
                string color = SwitchBotJson.text(status["color"]);
                // A colour arrives as three colon-separated numbers such as 255:128:0; any other
                // text leaves hsv false.
                string[] parts = color.Split(new char[] { ':' });
                short r, g, b;

                bool hsv = isColor && parts.Length == 3 && short.TryParse(parts[0], out r) && short.TryParse(parts[1], out g) && short.TryParse(parts[2], out b);
                // A temperature counts only for tunable kinds and only when the reading is
                // positive.
                bool cool = isCCT && temperature.HasValue && temperature.Value > 0;

                bool colorChanged = hsv && color != rgb;
                bool temperatureChanged = cool && temperature != lastTemperature;

                // Decides which reading drives the light. A colour that changed on its own wins,
                // and a temperature that changed on its own wins. When both or neither changed,
                // the current Mode decides once a colour has been seen.
                bool takeHSV;

                if (!hsv)
                {
                    takeHSV = false;
                }
                else if (!cool)
                {
                    takeHSV = true;
                }
                else if (colorChanged && !temperatureChanged)
                {
                    // A pure white colour seen for the first time is not taken as a colour choice,
                    // so the temperature is used. For example, a first call with 255:255:255 and
                    // 4000 sets T.
                    takeHSV = rgb != null || color != "255:255:255";
                }
                else if (temperatureChanged && !colorChanged)
                {
                    takeHSV = false;
                }
                else if (rgb == null)
                {
                    // Reached when both readings changed on the first colour seen; white again
                    // gives way to the temperature.
                    takeHSV = color != "255:255:255";
                }
                else
                {
                    // When both or neither changed after a colour has been seen, the light stays
                    // in whichever mode it was in.
                    takeHSV = Mode == SOLNOTECLightMode.hsv;
                }

                // The previous readings are updated only from valid values, so a missing colour or
                // temperature keeps the old one for the next comparison.
                rgb = hsv ? color : rgb;
                lastTemperature = cool ? temperature : lastTemperature;

                if (!takeHSV && cool)
                {
                    // T is clamped to the cct range, so 2200 becomes 2700.
                    T = (int)Math.Max(cct.min, Math.Min(cct.max, temperature.Value));
                    Mode = SOLNOTECLightMode.cct;
                }
                else if (takeHSV)
                {
                    short.TryParse(parts[0], out r);
                    short.TryParse(parts[1], out g);
                    short.TryParse(parts[2], out b);

                    double keep = I;

                    R = r;
                    G = g;
                    B = b;

                    SOLNOTECLightDevice.RGBtoHSV(this);

                    I = keep;
                    Mode = SOLNOTECLightMode.hsv;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SwitchBotLight.apply " + ID, e);
            }
        }

        private int brightness()
        {
            onConsole?.Invoke(string.Format("SwitchBotLight.brightness {0}, {1}", ID, I));
            // Converts the 0-1 level to the 1-100 scale the command takes. For example, 0.004
            // rounds to 0 and is raised to 1.
            return (int)Math.Max(1, Math.Min(100, Math.Round(I * 100)));
        }

        public override void setOn()
        {
            onConsole?.Invoke("SwitchBotLight.setOn " + ID);

            isOn = true;
            I = lastI;

            Owner.sendCommand(this, "turnOn");
        }

        public override void setOff()
        {
            onConsole?.Invoke("SwitchBotLight.setOff " + ID);

            isOn = false;
            I = 0;

            Owner.sendCommand(this, "turnOff");
        }

        public override void setI()
        {
            onConsole?.Invoke(string.Format("SwitchBotLight.setI {0}, {1}", ID, I));

            // A level of 0 or below means off and is passed to setOff, which also stores 0.
            if (I <= 0)
            {
                setOff();
                return;
            }

            // Stored before sending, so a later setOn restores this level.
            lastI = I;

            if (!isOn)
            {
                // turnOn is sent before Brightness only when the light was off.
                Owner.sendCommand(this, "turnOn");
            }

            isOn = true;

            Owner.sendCommand(this, "Brightness", brightness());
        }

        private void sendColor()
        {
            onConsole?.Invoke("SwitchBotLight.enact " + ID);

            double intensity = I;

            // The conversion runs at full intensity, so the colour sent does not include the
            // dimming level; setI sends the level separately.
            I = 1;

            SOLNOTECLightDevice.HSVtoRGB(this);

            I = intensity;

            Owner.sendCommand(this, "SetColor", string.Format("{0}:{1}:{2}", R, G, B));
        }

        public override void setH()
        {
            onConsole?.Invoke("SwitchBotLight.setH " + ID);

            if (isColor)
            {
                sendColor();
            }
        }

        public override void setS()
        {
            onConsole?.Invoke("SwitchBotLight.setS " + ID);

            if (isColor)
            {
                sendColor();
            }
        }

        public override void setHSV()
        {
            onConsole?.Invoke("SwitchBotLight.setHSV " + ID);

            if (isColor)
            {
                sendColor();
            }

            // setI runs for lights without colour as well, so the level is always sent.
            setI();
        }

        public override void setT()
        {
            onConsole?.Invoke(string.Format("SwitchBotLight.setT {0}, {1}", ID, T));

            if (!isCCT)
            {
                return;
            }

            Owner.sendCommand(this, "SetColorTemperature", (int)Math.Max(cct.min, Math.Min(cct.max, T)));
        }

        public override void setTV()
        {
            onConsole?.Invoke("SwitchBotLight.setTV " + ID);
            // The temperature is sent first, then the level through setI.
            setT();
            setI();
        }
        #endregion
    }
}
