/*
 * Drives one cover through position commands and turns status polls back into position and
 * movement state. The constructor picks tilt, curtain or plain behaviour from the model.
 * setPosition converts the requested fraction into the model's parameter, records it as the
 * commanded target and sends it. apply compares later polls against that target, so feedback
 * settles only once the device reaches it or stays stopped away from it. isOn is kept true while
 * the cover is closed or closing.
 */
using System;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{


    // a SwitchBot cover — Curtain, Blind Tilt or a plain shade. SwitchBot pushes
    // no events, so setPosition shows optimistic feedback first and keeps it for
    // up to three stopped status polls before the status correction.
    public class SwitchBotShade : SOLNOTECCoverDevice, ISwitchBotDevice
    {
        public string DeviceId { get; private set; }    // the status/command endpoint
        public string Type { get; private set; }
        public SOLNOTECSwitchBot Owner { get; private set; }
        public SOLNOTECBaseDevice asBase { get { return this; } }

        public bool isTilt { get; private set; }        // Blind Tilt
        public bool isCurtain { get; private set; }     // Curtain motors
        public bool hasBattery { get; private set; }    // set once a battery level is reported
        /// <summary>
        /// Stays -1 until the first poll that carries a battery value.
        /// </summary>
        public long battery { get; private set; } = -1;

        // tilt direction + optimistic window: the position we commanded until the
        // API catches up, and how many polls have passed since
        string tilt = "SetTilt";
        double? commanded;
        int polls;

        public SwitchBotShade(SOLNOTECSwitchBot owner, JObject listed)
        {
            Owner = owner;
            SwitchBotDevice.establish(this, owner, listed);
            DeviceId = ID;
            Type = Model;

            isTilt = SwitchBotKinds.isAny(Type, "Blind Tilt");
            isCurtain = SwitchBotKinds.isAny(Type, SwitchBotKinds.Curtains);
            Category = isCurtain ? SOLNOTECCoverCat.CURTAIN : SOLNOTECCoverCat.Blind;

            hasPosition = true;
            hasStop = isCurtain;           // motors stop; venetian/roller don't
            hasTransition = true;
            positionScale = new SOLNOTECScale { deviceMin = 0, deviceMax = 100 };
            isInitialized = true;
        }

        public override string ToString()
        {
            return string.Format("shade[{0}; '{1}'; {2}; position={3}%; battery={4}%; available={5}]",
                ID, Name, state, position, battery, isAvailable);
        }

        public void apply(JObject listed, JObject status, int code)
        {
            onConsole?.Invoke("shade: apply to " + ID);
            try
            {
                SwitchBotDevice.available(this, listed, status, code);
                if (status == null) return;
                SwitchBotDevice.version(this, status);

                long? battery = SwitchBotDevice.battery(status);
                if (battery.HasValue)
                {
                    this.battery = battery.Value;
                    hasBattery = true;
                }
                string direction = SwitchBotJson.text(status["direction"]);
                // For a Blind Tilt, a direction starting with up selects up; any other reported
                // direction selects SetTilt. setPosition places that word around the angle.
                if (isTilt && direction != string.Empty)
                    tilt = direction.ToLowerInvariant().StartsWith("up") ? "up" : "SetTilt";
                double? slide = SwitchBotJson.number(status["slidePosition"]);
                bool moving = SwitchBotJson.flag(status["moving"]) == true;
                // A poll without slidePosition keeps the last position and state and leaves the
                // optimistic window running.
                if (!slide.HasValue) return;

                // before holds the previous position. A stopped poll still more than 0.02 from the
                // command keeps opening or closing for polls 1 and 2, and the third one settles. A
                // stopped poll within 0.02 of the command settles at once.
                double before = position;
                // Curtains and plain shades report how far they are closed, so the value is
                // inverted: a curtain at slidePosition 30 feeds 70 to the scale. A tilt value is
                // used as reported.
                position = positionScale.fromDevice(isTilt ? slide.Value : 100 - slide.Value);
                // While moving, the direction comes from the pending command if there is one.
                // Otherwise it comes from the change since the last poll, ignoring moves of 0.005
                // or less.
                if (moving)
                {
                    if (commanded.HasValue)
                        state = commanded.Value > before ?
                            SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
                    else if (System.Math.Abs(position - before) > 0.005)
                        state = position > before ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
                }
                // once stopped the optimistic window settles — unless the API
                // is behind our command (a shade just starting to move reports
                // stopped at the old position)
                else if (commanded.HasValue && System.Math.Abs(position - commanded.Value) > 0.02 && ++polls < 3)
                    state = commanded.Value > position ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
                else
                    settle();
                // Recomputed after every branch, so it always matches the state just set.
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
            }
            catch (Exception ex)
            {
                onException?.Invoke("shade: apply to " + ID, ex);
            }
        }

        // the lifted flag follows the settled position: only fully up is open
        void settle()
        {
            onConsole?.Invoke(string.Format("shade: settle {0} at {1}%", ID, position));
            // Clearing the command ends the optimistic window, and polls is reset for the next
            // command.
            commanded = null;
            polls = 0;
            // Within 0.005 of either end counts as that end, so 0.996 is opened and 0.004 is
            // closed.
            if (position >= 0.995) state = SOLNOTECMoveState.opened;
            else if (position <= 0.005) state = SOLNOTECMoveState.closed;
            else state = SOLNOTECMoveState.stopped;
        }

        public override void setPosition(double value)
        {
            onConsole?.Invoke(string.Format("shade: setPosition {0} at {1}", ID, value));
            // The fraction is clamped to 0..1 first, so the scale only receives in-range values.
            double fraction = System.Math.Max(0, System.Math.Min(1, value));
            int device = (int)positionScale.toDevice(fraction);
            string parameter;
            if (isTilt)
            {
                // Math.Round rounds halves to even: if the scale gives 37, 18.5 rounds to 18 and
                // 36 is sent.
                device = (int)(System.Math.Round(device / 2.0) * 2);        // SwitchBot: even values only
                parameter = string.Format("{0},{1},{0}", tilt, device);
            }
            else if (isCurtain)
                parameter = string.Format("{0},ff,ff", 100 - device);       // motors count opening
            else
                parameter = (100 - device).ToString();

            // Recorded before sending, so the next polls are judged against it. A target within
            // 0.005 of the current position leaves the state unchanged.
            commanded = fraction;
            polls = 0;
            if (System.Math.Abs(position - fraction) > 0.005)
                state = fraction > position ? SOLNOTECMoveState.opening : SOLNOTECMoveState.closing;
            isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
            Owner.sendCommand(this, "setPosition", parameter);
        }

        public override void setOpen()
        {
            onConsole?.Invoke("shade: setOpen for device " + ID);
            setPosition(1);
        }

        public override void setClose()
        {
            onConsole?.Invoke("shade: setClose for device " + ID);
            setPosition(0);
        }

        public override void setStop()
        {
            onConsole?.Invoke("shade: setStop for device " + ID);
            if (!isCurtain) return;     // roller/blind cannot stop mid-travel
            Owner.sendCommand(this, "pause", null);
        }
    }
}
