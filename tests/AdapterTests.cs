/*
 * The account adapter against the in-process stand-in cloud: discovery, each kind's commands,
 * scenes, polled changes, a refused secret, an unanswered cloud and a device the cloud cannot reach.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these queues and the flag start empty every
    /// time. The adapter's callbacks can run on background threads while the test thread polls
    /// them, which is why the queues are concurrent and the flag is volatile.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// Every model the adapter reports through onAdd, including the scenes model, which
        /// discovery compares against its device list.
        /// </summary>
        readonly ConcurrentQueue<SOLNOTECBaseDevice> added = new ConcurrentQueue<SOLNOTECBaseDevice>();
        readonly ConcurrentQueue<SOLNOTECBaseDevice> updated = new ConcurrentQueue<SOLNOTECBaseDevice>();
        /// <summary>
        /// Messages from onError; the unreachable-device test looks for the device's name among
        /// them.
        /// </summary>
        readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by onInvalidToken; the refused-secret test reads it straight after Link returns,
        /// without waiting.
        /// </summary>
        volatile bool invalid;

        /// <summary>
        /// The callbacks are wired before Link so that nothing reported during linking is lost.
        /// apiUrl points the adapter at this cloud's root. The secret defaults to the one the cloud
        /// accepts, and a test passes another to see it refused.
        /// </summary>
        SOLNOTECSwitchBot link(Cloud cloud, string secret = Cloud.secret)
        {
            var a = new SOLNOTECSwitchBot { apiUrl = cloud.Root };
            a.onAdd = added.Enqueue;
            a.onUpdate = updated.Enqueue;
            a.onError = errors.Enqueue;
            a.onInvalidToken = () => invalid = true;
            a.Link(Cloud.token, secret);
            return a;
        }

        /// <summary>
        /// Single fails when the id is absent or listed twice, and IsType fails when the model is
        /// of another class, so each call also checks the kind chosen for that entry.
        /// </summary>
        static T get<T>(SOLNOTECSwitchBot a, string id)
        {
            return Assert.IsType<T>(a.devices.Single(d => d.ID == id));
        }

        [Fact]
        public void Discovery_builds_a_model_per_known_entry_with_its_state_and_the_scenes()
        {
            using var cloud = new Cloud();
            // The entry is changed before linking so that discovery itself meets a type it does
            // not know.
            cloud.change("WATER1", e => e["deviceType"] = "toaster");
            using var a = link(cloud);

            // 14 known entries, the dual relay counted twice; the unknown type gives nothing
            Assert.Equal(15, a.devices.Count);
            // This compares DeviceId, the cloud's id, rather than ID, because a dual relay's
            // models have IDs like "DUAL1:1" while sharing DeviceId "DUAL1".
            Assert.DoesNotContain(a.devices, d => d.DeviceId == "WATER1");
            // The two channels of one dual relay carry separate on states.
            Assert.True(get<SwitchBotRelay>(a, "DUAL1:1").isOn);
            Assert.False(get<SwitchBotRelay>(a, "DUAL1:2").isOn);
            // BOT1 becomes a button and BOT2 a relay; the kind rules pick between them from the
            // bot's mode.
            get<SwitchBotButton>(a, "BOT1");
            Assert.True(get<SwitchBotRelay>(a, "BOT2").isOn);
            Assert.Equal(0.8, get<SwitchBotLight>(a, "LIGHT1").I, 3);
            Assert.Equal(21.5, get<SwitchBotReadings>(a, "METER1").temperature);
            Assert.True(get<SwitchBotLock>(a, "LOCK1").isOn);
            // A locked lock reads as on and closed; the Refresh test shows unlocked giving off and
            // opened.
            Assert.Equal(SOLNOTECMoveState.closed, get<SwitchBotLock>(a, "LOCK1").state);
            Assert.Equal(SOLNOTECMoveState.opened, get<SwitchBotShade>(a, "CURTAIN1").state);
            Assert.Equal(50, get<SwitchBotFan>(a, "FAN1").speed.value);
            // Scene names come back in this order.
            Assert.Equal(new[] { "Good Night", "Movie Time" }, a.scenes.Names());
            // onAdd fired exactly once for each model in devices plus one for "scenes". Both sides
            // are sorted, so the order of the calls does not matter.
            Assert.Equal(a.devices.Select(d => d.ID).Append("scenes").OrderBy(x => x), added.Select(d => d.ID).OrderBy(x => x));
        }

        [Fact]
        public void Light_commands_reach_the_cloud()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);
            var light = get<SwitchBotLight>(a, "LIGHT1");

            light.setOff();
            Assert.True(cloud.received("command LIGHT1 turnOff default"));
            light.setOn();
            Assert.True(cloud.received("command LIGHT1 turnOn default"));
            light.I = 0.4;
            light.setI();
            // I 0.4 becomes brightness 40: 0.4 × 100.
            Assert.True(cloud.received("command LIGHT1 Brightness 40"));
            light.H = 120;
            light.S = 1;
            light.setH();
            Assert.True(cloud.received("command LIGHT1 SetColor 0:255:0"));
            light.T = 4000;
            light.setT();
            // The colour temperature is sent unchanged, in kelvin.
            Assert.True(cloud.received("command LIGHT1 SetColorTemperature 4000"));
        }

        [Fact]
        public void Shade_commands_reach_the_cloud_and_a_follow_up_read_settles_the_move()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);
            var shade = get<SwitchBotShade>(a, "CURTAIN1");

            shade.setPosition(0.3);
            // The model shows a move at once, before any read from the cloud.
            Assert.True(shade.isMoving);
            // 0.3 open becomes 70 because a curtain reports how far it is closed: (1 − 0.3) × 100
            // = 70.
            Assert.True(cloud.received("command CURTAIN1 setPosition 70,ff,ff"));
            // The next read of the data file will show the curtain at 70 and no longer moving.
            cloud.change("CURTAIN1", e => { e["status"]["slidePosition"] = 70; e["status"]["moving"] = false; });
            // no Refresh: the read about 5 s after the command brings the settled state
            Assert.True(Cloud.waitFor(() => updated.Contains(shade) && shade.state == SOLNOTECMoveState.stopped, 9000));
            Assert.Equal(0.3, shade.position, 3);

            shade.setOpen();
            // Open and close map to the ends of the closed-percent scale, 0 and 100.
            Assert.True(cloud.received("command CURTAIN1 setPosition 0,ff,ff"));
            shade.setClose();
            Assert.True(cloud.received("command CURTAIN1 setPosition 100,ff,ff"));
            shade.setStop();
            Assert.True(cloud.received("command CURTAIN1 pause default"));

            // a Blind Tilt sends its reported direction around an even angle
            get<SwitchBotShade>(a, "TILT1").setPosition(0.37);
            Assert.True(cloud.received("command TILT1 setPosition up,36,up"));
        }

        [Fact]
        public void Lock_garage_fan_relay_and_bot_commands_reach_the_cloud()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);

            get<SwitchBotLock>(a, "LOCK1").setUnlock();
            Assert.True(cloud.received("command LOCK1 unlock default"));
            get<SwitchBotLock>(a, "LOCK1").setLock();
            Assert.True(cloud.received("command LOCK1 lock default"));

            get<SwitchBotGarage>(a, "GARAGE1").setOpen();
            // A garage opens with turnOn and closes with turnOff.
            Assert.True(cloud.received("command GARAGE1 turnOn default"));
            get<SwitchBotGarage>(a, "GARAGE1").setClose();
            Assert.True(cloud.received("command GARAGE1 turnOff default"));

            var fan = get<SwitchBotFan>(a, "FAN1");
            fan.setClose();
            // For a fan, setClose sends turnOn.
            Assert.True(cloud.received("command FAN1 turnOn default"));
            fan.setFanSpeed(60);
            Assert.True(cloud.received("command FAN1 Speed 60"));
            fan.setFanPreset("sleep");
            Assert.True(cloud.received("command FAN1 FanMode sleep"));

            get<SwitchBotRelay>(a, "RELAY1").setOpen();
            // A relay's setOpen sends turnOff and setClose sends turnOn, so a closed contact means
            // on.
            Assert.True(cloud.received("command RELAY1 turnOff default"));
            get<SwitchBotRelay>(a, "RELAY1").setClose();
            Assert.True(cloud.received("command RELAY1 turnOn default"));
            get<SwitchBotRelay>(a, "DUAL1:2").setClose();
            // A dual-relay channel is addressed by the cloud id DUAL1, with the channel number 2
            // as the parameter, not by the model ID "DUAL1:2".
            Assert.True(cloud.received("command DUAL1 turnOn 2"));

            get<SwitchBotButton>(a, "BOT1").setPress(0, null);
            Assert.True(cloud.received("command BOT1 PressKey default"));
        }

        [Fact]
        public void A_scene_press_runs_that_scene()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);

            a.scenes.setPress(1, null);
            // Press index 1 runs S2, so the scene index is zero-based; index 0 runs S1 in
            // PlatformTests.
            Assert.True(cloud.received("scene S2 execute"));
        }

        [Fact]
        public void A_changed_status_reaches_onUpdate_after_Refresh()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);
            var lk = get<SwitchBotLock>(a, "LOCK1");

            // Only the data file changes; nothing reaches the model until Refresh reads the cloud.
            cloud.change("LOCK1", e => e["status"]["lockState"] = "unlocked");
            a.Refresh();
            // The read answers in the background, so the test waits for onUpdate.
            Assert.True(Cloud.waitFor(() => updated.Contains(lk)));
            Assert.False(lk.isOn);
            Assert.Equal(SOLNOTECMoveState.opened, lk.state);
        }

        [Fact]
        public void A_wrong_secret_is_refused()
        {
            using var cloud = new Cloud();
            using var a = link(cloud, "wrong");

            // Link has already reported the refusal by the time it returns, and no device was
            // built.
            Assert.True(invalid);
            Assert.Empty(a.devices);
            // checkLogin still works after a refusal and answers only for the accepted token and
            // secret.
            Assert.False(a.checkLogin(Cloud.token, "wrong"));
            Assert.True(a.checkLogin(Cloud.token, Cloud.secret));
        }

        [Fact]
        public void Two_unanswered_polls_take_every_device_unavailable()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);

            // Stopping the server leaves every later poll unanswered.
            cloud.server.Stop();
            a.Refresh();
            // The first unanswered poll marks the adapter offline, but the devices stay available.
            Assert.True(Cloud.waitFor(() => !a.isOnline));
            Thread.Sleep(300);  // let the first beat end, or the second Refresh is skipped
            Assert.All(a.devices, d => Assert.True(d.asBase.isAvailable));

            a.Refresh();
            // A second unanswered poll takes every device, and the scenes, unavailable.
            Assert.True(Cloud.waitFor(() => a.devices.All(d => !d.asBase.isAvailable)));
            Assert.False(a.scenes.isAvailable);
        }

        [Fact]
        public void An_unreachable_answer_to_a_command_marks_that_device_unavailable()
        {
            using var cloud = new Cloud();
            using var a = link(cloud);
            var fan = get<SwitchBotFan>(a, "FAN1");

            // With this flag set, the cloud answers FAN1's commands as unreachable.
            cloud.change("FAN1", e => e["unreachable"] = true);
            fan.setOpen();
            // Only the fan is marked unavailable and reported through onUpdate. An error names it,
            // and the light stays available.
            Assert.True(Cloud.waitFor(() => !fan.isAvailable && updated.Contains(fan)));
            Assert.Contains(errors, e => e.Contains(fan.Name));
            Assert.True(get<SwitchBotLight>(a, "LIGHT1").isAvailable);
        }
    }
}
