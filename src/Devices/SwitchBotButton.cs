/*
 * Wraps a listed device as a single press target. The constructor fills identity through the
 * shared establish helper and turns press handling on. apply folds each status or enumeration
 * response into availability and firmware version, and setPress forwards every press to the owning
 * hub as a PressKey command. DeviceId and Type are copied from ID and Model after establish runs,
 * so they hold the listed values.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A SwitchBot device exposed as a single momentary button.
    /// </summary>
    public class SwitchBotButton : SOLNOTECListButtonsDevice, ISwitchBotDevice
    {
        #region ISwitchBotDevice

        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a button device from a listed entry.
        /// </summary>
        public SwitchBotButton(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;

            // Set before isInitialized, so the device is marked ready only after its press
            // capability is declared.
            usePress = true;

            SwitchBotDevice.establish(this, owner, listed);

            // Copied after establish, because establish is what sets ID and Model; reading them
            // any earlier would give whatever the base held.
            DeviceId = ID;
            Type = Model;

            isInitialized = true;
        }
        #endregion

        public SOLNOTECBaseDevice asBase
        {
            get { return this; }
        }

        public override string ToString()
        {
            return string.Format("SwitchBotButton: ID: {0}, Name: {1}, Available: {2}", ID, Name, isAvailable);
        }

        public bool isMoving
        {
            get { return false; }
        }

        #region Methods

        /// <summary>
        /// The button names exposed as press targets.
        /// </summary>
        public List<string> Names()
        {
            onConsole?.Invoke("SwitchBotButton.Names " + ID);
            // A single fixed entry, so every press index maps to the same PressKey command in
            // setPress.
            return new List<string> { "press" };
        }

        /// <summary>
        /// Applies a /status and/or /devices enumeration response.
        /// </summary>
        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("SwitchBotButton.apply " + ID);

            // Exceptions are reported through onException and not passed to the caller, so a
            // malformed payload only logs.
            try
            {
                SwitchBotDevice.available(this, listed, status, code);
                SwitchBotDevice.version(this, status);
            }
            catch (Exception e)
            {
                onException?.Invoke("SwitchBotButton.apply " + ID, e);
            }
        }

        /// <summary>
        /// Sends the press command.
        /// </summary>
        public override void setPress(int index, string[] values)
        {
            onConsole?.Invoke(string.Format("SwitchBotButton.setPress {0}, {1}", ID, index));
            // The index and values are ignored: every press sends the same command.
            Owner.sendCommand(this, "PressKey");
        }

        #endregion
    }
}
