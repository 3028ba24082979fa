/*
 * Models a lock whose status readings set its battery, door state, jam and lock state. apply
 * updates availability for every response and reads the other fields only when a status is
 * present. It stops early when lockState is empty or jammed, which keeps the previous lock state.
 * The commands send lock or unlock through the owner without changing local state, which comes
 * from the next status; setClose and setOpen map onto lock and unlock.
 */
using System;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A SwitchBot lock. Reports lock state, door state, jam and battery.
    /// </summary>
    public class SwitchBotLock : SOLNOTECLockDevice, ISwitchBotDevice
    {
        #region ISwitchBotDevice

        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a lock from a listed entry.
        /// </summary>
        public SwitchBotLock(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;

            hasTransition = false;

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

        #region Properties

        public string doorState
        {
            get
            {
                return _doorState;
            }
            private set
            {
                _doorState = value;
            }
        }
        /// <summary>
        /// Empty until a status reports a door state.
        /// </summary>
        private string _doorState = string.Empty;

        public long battery
        {
            get { return _battery; }
            private set { _battery = value; }
        }
        /// <summary>
        /// -1 marks a battery level that has not been reported yet; real readings are clamped to
        /// 0-100.
        /// </summary>
        private long _battery = -1;
        #endregion

        public override string ToString()
        {
            return string.Format("SwitchBotLock: ID: {0}, Name: {1}, On: {2}, Jammed: {3}, Door: {4}, Battery: {5}, Available: {6}", ID, Name, isOn, isJammed, doorState, battery, isAvailable);
        }

        #region Methods

        /// <summary>
        /// Applies a /status and/or /devices enumeration response.
        /// </summary>
        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("SwitchBotLock.apply " + ID);

            try
            {
                SwitchBotDevice.available(this, listed, status, code);

                if (status == null)
                {
                    return;
                }

                SwitchBotDevice.version(this, status);

                long? level = SwitchBotDevice.battery(status);

                // An absent battery reading keeps the previous level.
                if (level.HasValue)
                {
                    battery = level.Value;
                }

                // Overwritten on every status, so a missing doorState clears it to empty.
                doorState = SwitchBotJson.text(status["doorState"]);

                // Lowered so that the comparisons below ignore case.
                string locked = SwitchBotJson.text(status["lockState"]).ToLowerInvariant();

                // With no lockState, the jam, isOn and state keep their previous values.
                if (locked == string.Empty)
                {
                    return;
                }

                // Any lockState that contains jammed counts. For example, "Jammed" lowers to
                // jammed and matches.
                isJammed = locked.Contains("jammed");

                // A jam leaves isOn and state at their previous values.
                if (isJammed)
                {
                    return;
                }

                // Only locked or lock count as locked; any other text, such as unlocked, gives
                // false.
                isOn = locked == "locked" || locked == "lock";
                state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
            }
            catch (Exception e)
            {
                onException?.Invoke("SwitchBotLock.apply " + ID, e);
            }
        }

        private void setLocked(bool value)
        {
            onConsole?.Invoke(string.Format("SwitchBotLock.setLocked {0}, {1}", ID, value));

            // No local state changes here; isOn follows the next status.
            Owner.sendCommand(this, value ? "lock" : "unlock");
        }

        public override void setLock()
        {
            onConsole?.Invoke("SwitchBotLock.setLock " + ID);
            setLocked(true);
        }

        public override void setUnlock()
        {
            onConsole?.Invoke("SwitchBotLock.setUnlock " + ID);
            setLocked(false);
        }

        public override void setClose()
        {
            onConsole?.Invoke("SwitchBotLock.setClose " + ID);
            setLock();
        }

        public override void setOpen()
        {
            onConsole?.Invoke("SwitchBotLock.setOpen " + ID);
            setUnlock();
        }
        #endregion
    }
}
