/*
 * Wraps one switchable channel of a cloud device: either a whole Bot (channel 0) or one outlet of
 * a multi-outlet device. An outlet gets its own ID and name but keeps the parent's DeviceId.
 * Status polls come in through apply(listed, status, code). setClose and setOpen set the state
 * optimistically and then send the on/off command through the owner.
 */
using System;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{


    // one attachable relay (Bot / Plug / Strip outlet), via the device
    // commands turnOn / turnOff (Plug/Strip: turnOn/turnOff <channel>).
    public class SwitchBotRelay : SOLNOTECRelayDevice, ISwitchBotDevice
    {
        public string DeviceId { get; private set; }
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }
        public SOLNOTECBaseDevice asBase { get { return this; } }

        // 0 = a whole Bot; 1..6 = a Plug/Strip outlet
        public int Channel { get; private set; }

        // relay category by what the device IS: an outlet switches appliances
        // → Relay, a Bot switches whatever it's pushed onto → Switch
        public SOLNOTECSwitchCat Category { get; private set; }

        public SwitchBotRelay(SOLNOTECSwitchBot owner, JObject listed, int channel = 0)
        {
            Owner = owner;
            Channel = channel;
            hasTransition = false;
            SwitchBotDevice.establish(this, owner, listed);
            DeviceId = ID;
            Type = Model;

            // An outlet gets ID deviceId:channel and a #channel name suffix: channel 2 of device
            // A1 becomes A1:2 and 'Name #2', while DeviceId stays A1.
            if (channel > 0)
            {
                ID = string.Format("{0}:{1}", DeviceId, channel);
                Name = string.Format("{0} #{1}", Name, channel);
            }
            Category = SwitchBotKinds.isAny(Type, SwitchBotKinds.Outlets) ?
                SOLNOTECSwitchCat.Relay : SOLNOTECSwitchCat.Switch;
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("relay[{0}; '{1}'; {2}; open={3}; available={4}]",
                ID, Name, Type, isOn, isAvailable);
        }

        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("relay: apply for device " + ID);
            try
            {
                SwitchBotDevice.available(this, listed, status, code);
                if (status == null) return;
                SwitchBotDevice.version(this, status);

                bool? on = null;
                // An outlet reads only its own switchStatusN key, so channel 3 reads
                // switchStatus3. A whole device tries switchStatus, then isOn, then state.
                if (Channel > 0)
                    on = SwitchBotJson.flag(status[string.Format("switchStatus{0}", Channel)]);
                else
                    on = SwitchBotJson.flag(status["switchStatus"])
                        ?? SwitchBotJson.flag(status["isOn"])
                        ?? SwitchBotJson.flag(status["state"]);
                // When no key is recognised, isOn and state keep their last values.
                if (!on.HasValue) return;

                isOn = on.Value;
                state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
            }
            catch (Exception ex)
            {
                onException?.Invoke("relay: apply for device " + ID, ex);
            }
        }

        /// <summary>
        /// The state changes before the command is sent, so feedback shows at once and the next
        /// status poll corrects it. The channel goes as the command parameter, or null for a whole
        /// device.
        /// </summary>
        void setPower(bool on)
        {
            onConsole?.Invoke(string.Format(
                "relay: optimistic {1} for device {0}", ID, on));
            isOn = on;                                      // set true/false — never !x
            state = on ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed;
            Owner.sendCommand(this, on ? "turnOn" : "turnOff",
                Channel > 0 ? Channel.ToString() : null);
        }

        /// <summary>
        /// Closing the relay means switching it on, so setClose sends turnOn and setOpen sends
        /// turnOff.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke("relay: setClose for device " + ID);
            setPower(true);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("relay: setOpen for device " + ID);
            setPower(false);
        }
    }
}
