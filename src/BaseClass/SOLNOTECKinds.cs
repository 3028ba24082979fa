/*
 * The models of the device kinds other than lights: covers, relays, locks, fans, read-only
 * sensors and button lists. Each keeps the state the host shows; the set operations are what the
 * host calls, and a device kind overrides them to send its commands.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A cover: a shade, curtain, blind or garage door, with a position from 0 (closed) to 1 (open).
    /// </summary>
    public class SOLNOTECCoverDevice : SOLNOTECMovingDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
        public bool hasPosition { get; set; }
        public bool hasStop { get; set; }
        public double position { get; set; }
        public SOLNOTECScale positionScale { get; set; } = new SOLNOTECScale { deviceMin = 0, deviceMax = 100 };

        public virtual void setPosition(double value) { onConsole?.Invoke(string.Format("SOLNOTECCoverDevice.setPosition {0}, {1}", ID, value)); }
        public virtual void setOpen() { onConsole?.Invoke("SOLNOTECCoverDevice.setOpen " + ID); }
        public virtual void setClose() { onConsole?.Invoke("SOLNOTECCoverDevice.setClose " + ID); }
        public virtual void setStop() { onConsole?.Invoke("SOLNOTECCoverDevice.setStop " + ID); }
    }

    /// <summary>
    /// A relay: closing it switches the load on, opening it switches the load off.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECMovingDevice
    {
        public virtual void setClose() { onConsole?.Invoke("SOLNOTECRelayDevice.setClose " + ID); }
        public virtual void setOpen() { onConsole?.Invoke("SOLNOTECRelayDevice.setOpen " + ID); }
    }

    /// <summary>
    /// A lock: isOn is locked; closing locks, opening unlocks.
    /// </summary>
    public class SOLNOTECLockDevice : SOLNOTECMovingDevice
    {
        public bool isJammed { get; set; }

        public virtual void setLock() { onConsole?.Invoke("SOLNOTECLockDevice.setLock " + ID); }
        public virtual void setUnlock() { onConsole?.Invoke("SOLNOTECLockDevice.setUnlock " + ID); }
        public virtual void setClose() { onConsole?.Invoke("SOLNOTECLockDevice.setClose " + ID); }
        public virtual void setOpen() { onConsole?.Invoke("SOLNOTECLockDevice.setOpen " + ID); }
    }

    /// <summary>
    /// A fan with a speed range and named presets; closing switches it on, opening switches it off.
    /// </summary>
    public class SOLNOTECFanDevice : SOLNOTECMovingDevice
    {
        public bool hasSetSpeed { get; set; }
        public SOLNOTECRange speed { get; set; } = new SOLNOTECRange();
        public bool hasPresets { get; set; }
        public List<string> presets { get; set; } = new List<string>();
        public string preset { get; set; } = string.Empty;
        public bool hasBatteryLevel { get; set; }
        public long batteryLevel { get; set; } = -1;

        public virtual void setClose() { onConsole?.Invoke("SOLNOTECFanDevice.setClose " + ID); }
        public virtual void setOpen() { onConsole?.Invoke("SOLNOTECFanDevice.setOpen " + ID); }
        public virtual void setFanSpeed(long value) { onConsole?.Invoke(string.Format("SOLNOTECFanDevice.setFanSpeed {0}, {1}", ID, value)); }
        public virtual void setFanPreset(string name) { onConsole?.Invoke(string.Format("SOLNOTECFanDevice.setFanPreset {0}, {1}", ID, name)); }
    }

    /// <summary>
    /// The air-quality part of a sensor.
    /// </summary>
    public class SOLNOTECAirQuality
    {
        public bool hasCarbonDioxide { get; set; }
        public long carbonDioxide { get; set; }
    }

    /// <summary>
    /// A read-only sensor: an open or detected flag in isOn, climate readings in Celsius, light and
    /// battery. Storing a temperature or a humidity marks it reported.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECMovingDevice
    {
        private double _temperature;
        private long _humidity;

        public bool isReadOnly { get; set; }
        public bool isCelsius { get; set; } = true;
        public bool hasTemperature { get; set; }
        public bool hasHumidity { get; set; }
        public bool hasRelativeLight { get; set; }
        public bool hasBatteryLevel { get; set; }
        public bool temperatureReported { get; private set; }
        public bool humidityReported { get; private set; }
        public double relativeLight { get; set; }
        public long batteryLevel { get; set; } = -1;
        public DateTime lastSeen { get; set; }
        public SOLNOTECAirQuality airQuality { get; set; } = new SOLNOTECAirQuality();

        public double temperature
        {
            get { return _temperature; }
            set { _temperature = value; temperatureReported = true; }
        }

        public long humidity
        {
            get { return _humidity; }
            set { _humidity = value; humidityReported = true; }
        }
    }

    /// <summary>
    /// A list of buttons the host presses by index.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public bool usePress { get; set; }

        public virtual void setPress(int index, string[] values) { onConsole?.Invoke(string.Format("SOLNOTECListButtonsDevice.setPress {0}, {1}", ID, index)); }
    }
}
