/*
 * Models a fan whose speed runs from 1 to 100 and whose four named modes are offered as presets.
 * apply folds a status into power, speed and mode, and into the battery level for models flagged
 * at construction. The command methods update local state first and then send turnOn, turnOff,
 * Speed or FanMode through the owner. A speed set while the fan is off sends two commands, power
 * first and then speed.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A SwitchBot fan with a 1-100 speed and named modes as presets.
    /// </summary>
    public class SwitchBotFan : SOLNOTECFanDevice, ISwitchBotDevice
    {
        #region Constants

        /// <summary>
        /// The SwitchBot fan modes, selected with the FanMode command.
        /// </summary>
        public static readonly string[] Modes = { "normal", "sleep", "babyMode", "custom" };

        #endregion

        #region ISwitchBotDevice

        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a fan from a listed entry.
        /// </summary>
        public SwitchBotFan(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;

            hasTransition = false;

            SwitchBotDevice.establish(this, owner, listed);

            DeviceId = ID;
            Type = Model;

            hasSetSpeed = true;
            // The range starts at 1 because setFanSpeed treats 0 or below as power off, not as a
            // speed.
            speed = new SOLNOTECRange { min = 1, max = 100, step = 1, value = 1 };

            hasPresets = true;
            // A copy of Modes, so the preset list and the matching in apply and setFanPreset use
            // the same names.
            presets = Modes.ToList<string>();

            hasBatteryLevel = SwitchBotKinds.isAny(Type, "Battery Circulator Fan");

            isInitialized = true;
        }
        #endregion

        public SOLNOTECBaseDevice asBase
        {
            get { return this; }
        }

        public override string ToString()
        {
            return string.Format("SwitchBotFan: ID: {0}, Name: {1}, State: {2}, Speed: {3}, Mode: {4}, Available: {5}", ID, Name, isOn, speed.value, preset, isAvailable);
        }

        #region Methods

        /// <summary>
        /// Applies a /status and/or /devices enumeration response.
        /// </summary>
        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("SwitchBotFan.apply " + ID);

            try
            {
                SwitchBotDevice.available(this, listed, status, code);

                // Enumeration-only responses carry no status, so they update availability only.
                if (status == null)
                {
                    return;
                }

                SwitchBotDevice.version(this, status);

                long? battery = SwitchBotDevice.battery(status);

                // The battery level is applied only on models flagged at construction; other fans
                // ignore any battery field.
                if (hasBatteryLevel && battery.HasValue)
                {
                    batteryLevel = battery.Value;
                }

                bool? on = SwitchBotJson.flag(status["power"]);

                if (on.HasValue)
                {
                    isOn = on.Value;
                    state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
                }

                double? raw = SwitchBotJson.number(status["fanSpeed"]);

                if (raw.HasValue)
                {
                    // Out-of-range readings are clamped. For example, 0 becomes 1 and 150 becomes
                    // 100.
                    speed.value = Math.Max(speed.min, Math.Min(speed.max, raw.Value));
                }

                string mode = SwitchBotJson.text(status["mode"]);

                if (mode != string.Empty)
                {
                    // A mode that is not among Modes clears the preset to empty and does not keep
                    // the old value. An absent mode field leaves the preset unchanged.
                    preset = Modes.FirstOrDefault<string>(delegate(string name) { return name.Equals(mode, StringComparison.OrdinalIgnoreCase); }) ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SwitchBotFan.apply " + ID, e);
            }
        }

        private void setPower(bool value)
        {
            onConsole?.Invoke(string.Format("SwitchBotFan.setPower {0}, {1}", ID, value));

            // State is set before the command is sent; the next status response overwrites it.
            isOn = value;
            state = value ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;

            Owner.sendCommand(this, value ? "turnOn" : "turnOff");
        }

        public override void setClose()
        {
            onConsole?.Invoke("SwitchBotFan.setClose " + ID);
            setPower(true);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("SwitchBotFan.setOpen " + ID);
            setPower(false);
        }

        public override void setFanSpeed(long value)
        {
            onConsole?.Invoke(string.Format("SwitchBotFan.setFanSpeed {0}, {1}", ID, value));

            // A speed of zero or below switches the fan off and sends no Speed command, and the
            // stored speed stays as it was.
            if (value <= 0)
            {
                setPower(false);
                return;
            }

            speed.value = Math.Max(speed.min, Math.Min(speed.max, value));

            // turnOn is sent ahead of Speed when the fan is off.
            if (!isOn)
            {
                setPower(true);
            }

            // Sent as a whole number. For example, a request of 250 is clamped to 100 and sent as
            // "100".
            Owner.sendCommand(this, "Speed", ((long)speed.value).ToString());
        }

        public override void setFanPreset(string name)
        {
            onConsole?.Invoke("SwitchBotFan.setFanPreset " + ID + ", " + name + " not handled");

            // Matching ignores case. An unknown name returns without changing the preset or
            // sending anything.
            var match = Modes.FirstOrDefault<string>(delegate(string entry) { return entry.Equals(name, StringComparison.OrdinalIgnoreCase); });

            if (match == null)
            {
                return;
            }

            preset = match;

            // The stored Modes spelling is sent in lower case, so babyMode goes out as babymode.
            Owner.sendCommand(this, "FanMode", match.ToLowerInvariant());
        }
        #endregion
    }
}
