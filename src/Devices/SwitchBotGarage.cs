/*
 * Drives a garage door as a cover with no stop command and no intermediate positions. apply reads
 * the openState number from a status: 0 maps to closed and any other value maps to opened. isOn is
 * kept as the opposite, true when the door is closed. setOpen and setClose set the same pair
 * locally and then send turnOn or turnOff through the owner.
 */
using System;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The SwitchBot garage door opener. The openState reading drives state and isOn.
    /// </summary>
    public class SwitchBotGarage : SOLNOTECCoverDevice, ISwitchBotDevice
    {
        #region ISwitchBotDevice

        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a cover from a listed entry. The hub drives no intermediate positions.
        /// </summary>
        public SwitchBotGarage(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;

            // Category, hasTransition and hasStop are set before isInitialized, so the cover is
            // declared as a garage door with no stop before it is marked ready.
            Category = SOLNOTECCoverCat.garagedoor;

            hasTransition = false;
            hasStop = false;

            SwitchBotDevice.establish(this, owner, listed);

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
            return string.Format("SwitchBotGarage: ID: {0}, Name: {1}, State: {2}, Available: {3}", ID, Name, state, isAvailable);
        }

        #region Methods

        /// <summary>
        /// Applies a /status and/or /devices enumeration response.
        /// </summary>
        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("SwitchBotGarage.apply " + ID);

            try
            {
                SwitchBotDevice.available(this, listed, status, code);

                // Listed-only responses update availability alone; version and position need a
                // status.
                if (status == null)
                {
                    return;
                }

                SwitchBotDevice.version(this, status);

                double? open = SwitchBotJson.number(status["openState"]);

                // A missing or non-numeric openState leaves the last known state and isOn
                // untouched.
                if (!open.HasValue)
                {
                    return;
                }

                // Any non-zero value counts as open, so 1 and 2 both give opened.
                state = open.Value == 0 ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
                isOn = state == SOLNOTECMoveState.closed;
            }
            catch (Exception e)
            {
                onException?.Invoke("SwitchBotGarage.apply " + ID, e);
            }
        }

        public override void setOpen()
        {
            onConsole?.Invoke("SwitchBotGarage.setOpen " + ID);

            // Local state changes before the command is sent, and the next status reading replaces
            // it.
            state = SOLNOTECMoveState.opened;
            isOn = false;

            Owner.sendCommand(this, "turnOn");
        }

        public override void setClose()
        {
            onConsole?.Invoke("SwitchBotGarage.setClose " + ID);

            state = SOLNOTECMoveState.closed;
            isOn = true;

            Owner.sendCommand(this, "turnOff");
        }
        #endregion
    }
}
