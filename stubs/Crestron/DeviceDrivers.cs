/*
 * Stand-in for the host's device-driver SDK: the types a driver is created with, the base of its
 * configurable entities, and the surface on which it hands the host its paired devices. Plain: it
 * holds what the driver gives it and lets the host side read it back; it renders and stores nothing.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// One configuration value as the host hands it over.
    /// </summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// How the host shows a paired device.
    /// </summary>
    public enum DeviceUxCategory
    {
        Lighting,
        Switch,
        Outlet,
        Lock,
        Shade,
        GarageDoor,
        Fan,
        Sensor,
        ButtonList
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// Field key -> message, for each configuration value the driver refused.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public static class DataDrivenConfigurationController
    {
        /// <summary>
        /// The default value is a full setup, the other an update of values already applied.
        /// </summary>
        public enum ApplyConfigurationAction
        {
            Apply,
            Update
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    /// What the host tells a driver it creates.
    /// </summary>
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }
    }

    /// <summary>
    /// Where a driver hands the host its paired devices, and where the host reads them back.
    /// </summary>
    public class DriverImplementationResources
    {
        private readonly List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>> paired = new List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>>();

        /// <summary>
        /// Raised for each paired device the driver hands over.
        /// </summary>
        public event Action<ConfigurableDriverEntity, DeviceUxCategory> PairedDeviceAdded;

        public void AddPairedDevice(ConfigurableDriverEntity device, DeviceUxCategory category)
        {
            lock (paired)
                paired.Add(new KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>(device, category));
            PairedDeviceAdded?.Invoke(device, category);
        }

        public void RemovePairedDevice(ConfigurableDriverEntity device)
        {
            lock (paired)
                paired.RemoveAll(x => ReferenceEquals(x.Key, device));
        }

        public List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>> PairedDevices
        {
            get { lock (paired) return new List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>>(paired); }
        }
    }

    /// <summary>
    /// Base of every driver entity the host configures: it applies configuration steps, and tells
    /// the host when its definition or its state changed.
    /// </summary>
    public abstract class ConfigurableDriverEntity : IDisposable
    {
        protected ConfigurableDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        public event EventHandler DefinitionChanged;

        public event EventHandler StateChanged;

        /// <summary>
        /// The host's entry for applying one configuration step.
        /// </summary>
        public ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return ApplyConfigurationItems(action, stepId, values);
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return null;
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseStateChangedEvent()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Dispose()
        {
        }
    }
}

namespace Crestron.SimplSharpPro
{
    /// <summary>
    /// The control system's program entry; drivers reach nothing of it here.
    /// </summary>
    public abstract class CrestronControlSystem
    {
    }
}
