/*
 * Wraps one read-only sensor from the cloud device listing. The constructor decides once, from the
 * sensor kind and the model, which readings the device carries. Each status poll then goes through
 * apply, which updates only the fields those flags enabled. The open or detected flag is mirrored
 * into both isOn and the opened/closed state, and any failure inside apply is reported through
 * onException rather than thrown.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    // read-only SwitchBot sensors (contact, motion, presence, water, climate).
    public class SwitchBotReadings : SOLNOTECSensorDevice, ISwitchBotDevice
    {
        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }
        public SOLNOTECBaseDevice asBase { get { return this; } }

        // the specific common reading kind
        public SwitchBotSensorKind Kind { get; private set; }

        public SwitchBotReadings(SOLNOTECSwitchBot owner, JObject listed, SwitchBotSensorKind kind)
        {
            Owner = owner;
            Kind = kind;
            isReadOnly = true;
            hasTransition = false;
            // establish fills ID and Model from the listed entry, so DeviceId and Type can only be
            // copied after it.
            SwitchBotDevice.establish(this, owner, listed);
            DeviceId = ID;
            Type = Model;

            // Only kind none gets temperature and humidity; a contact, motion, presence or water
            // sensor has neither, whatever its model.
            bool commonSensor = kind == SwitchBotSensorKind.none;
            bool meterPlus = SwitchBotKinds.isAny(Type, SwitchBotKinds.MeterPlus, SwitchBotKinds.MeterPlusCO2);
            hasTemperature = commonSensor;
            hasHumidity = commonSensor;
            isCelsius = true;
            // Meter Plus models, with or without CO2, report light but no battery level; any
            // presence sensor also reports light.
            hasBatteryLevel = !meterPlus;
            hasRelativeLight = meterPlus ||
                kind == SwitchBotSensorKind.presence;
            airQuality.hasCarbonDioxide = SwitchBotKinds.isAny(Type, SwitchBotKinds.MeterPlusCO2);

            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format(
                "readings[{0}; '{1}'; {2}; open={3}; temp={4}; humidity={5}; co2={6}; light={7}; battery={8}; available={9}]",
                ID, Name, Kind, isOn,
                temperatureReported ? string.Format("{0}", temperature) : "-",
                humidityReported ? string.Format("{0}", humidity) : "-",
                airQuality.hasCarbonDioxide ? string.Format("{0}", airQuality.carbonDioxide) : "-",
                relativeLight, batteryLevel, isAvailable);
        }

        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("readings: apply to " + ID);
            try
            {
                SwitchBotDevice.available(this, listed, status, code);
                // Availability is updated before this check, so a poll with no status still marks
                // the device while every reading keeps its last value.
                if (status == null) return;
                SwitchBotDevice.version(this, status);
                lastSeen = DateTime.Now;

                long? battery = SwitchBotDevice.battery(status);
                if (hasBatteryLevel && battery.HasValue)
                    batteryLevel = battery.Value;

                // contact: isOn is open
                switch (Kind)
                {
                    case SwitchBotSensorKind.contact:
                    {
                        string text = SwitchBotJson.text(status["openState"]);
                        // An empty text means openState was missing, so isOn stays as it was; any
                        // value other than open, in any letter case, counts as closed.
                        if (text != string.Empty)
                            isOn = text.Equals("open", StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                    case SwitchBotSensorKind.motion:
                    {
                        bool? detected = SwitchBotJson.flag(status["moveDetected"]);
                        if (detected.HasValue) isOn = detected.Value;
                        break;
                    }
                    case SwitchBotSensorKind.presence:
                    {
                        // detected is preferred, and moveDetected is used only when detected is
                        // missing.
                        bool? present = SwitchBotJson.flag(status["detected"])
                            ?? SwitchBotJson.flag(status["moveDetected"]);
                        if (present.HasValue) isOn = present.Value;
                        break;
                    }
                    case SwitchBotSensorKind.water:
                    {
                        double? leak = SwitchBotJson.number(status["waterDetected"]);
                        // waterDetected is read as a number: 1 or more means a leak, 0 means dry.
                        if (leak.HasValue) isOn = leak.Value >= 1;
                        break;
                    }
                }
                // Runs for every kind, so a sensor with no open flag still maps its last isOn onto
                // opened or closed.
                state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;

                // readings: Celsius, humidity %, CO2 ppm, lightLevel scaled to 0..1
                double? temp = SwitchBotJson.number(status["temperature"]);
                if (hasTemperature && temp.HasValue)
                    temperature = temp.Value;
                double? humidity = SwitchBotJson.number(status["humidity"]);
                if (hasHumidity && humidity.HasValue)
                    this.humidity = (long)System.Math.Max(0, System.Math.Min(100, System.Math.Round(humidity.Value)));
                double? co2 = SwitchBotJson.number(status["CO2"]);
                if (airQuality.hasCarbonDioxide && co2.HasValue)
                    airQuality.carbonDioxide = (long)System.Math.Round(co2.Value);
                double? light = SwitchBotJson.number(status["lightLevel"]);
                if (hasRelativeLight && light.HasValue)
                {
                    // lightLevel is divided by the model's top step and clamped to 0..1. Level 5
                    // gives 0.5 on a Meter Plus CO2 and 0.25 on other models, and 30 gives 1.
                    double top = SwitchBotKinds.isAny(Type, SwitchBotKinds.MeterPlusCO2) ? 10 : 20;
                    relativeLight = System.Math.Max(0, System.Math.Min(1, light.Value / top));
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("readings: apply to " + ID, ex);
            }
        }
    }
}
