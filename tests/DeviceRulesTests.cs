/*
 * The rules the device models rest on, without the network: the kind lists, availability and
 * battery, the light's colour-or-temperature choice and the shade's settling.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Models are made with SwitchBotKinds.create and fed JSON directly through apply(list entry,
    /// status, number), so no cloud is involved.
    /// </summary>
    public class DeviceRulesTests
    {
        /// <summary>
        /// Newtonsoft's parser accepts unquoted property names and single-quoted strings, so the
        /// short literals below are valid input.
        /// </summary>
        static JObject json(string text)
        {
            return JObject.Parse(text);
        }

        /// <summary>
        /// Builds a cloud list entry with id D1 and name Kitchen. Extra text goes inside the
        /// braces, so it must start with a comma.
        /// </summary>
        static JObject listed(string type, string extra = "")
        {
            return json("{deviceId:'D1', deviceName:'Kitchen', deviceType:'" + type + "'" + extra + "}");
        }

        [Fact]
        public void Kinds_normalise_match_bring_in_and_create()
        {
            // The expected rule folds case and drops the hyphen; null gives the empty string.
            Assert.Equal("dualrelay", SwitchBotKinds.norm("Dual-Relay"));
            Assert.Equal("", SwitchBotKinds.norm(null));
            Assert.True(SwitchBotKinds.isAny("batterycirculatorfan", SwitchBotKinds.Fans));
            // isAny also accepts a name with spaces and capitals.
            Assert.True(SwitchBotKinds.isAny("Battery Circulator Fan", SwitchBotKinds.Fans));

            // An unknown type is not brought in. A curtain1 with shadeFlag1 true is brought in
            // unless shadeFlag2 is false.
            Assert.False(SwitchBotKinds.isBroughtIn("toaster", listed("toaster")));
            Assert.False(SwitchBotKinds.isBroughtIn("curtain1", listed("curtain1", ", shadeFlag1:true, shadeFlag2:false")));
            Assert.True(SwitchBotKinds.isBroughtIn("curtain1", listed("curtain1", ", shadeFlag1:true")));
            Assert.True(SwitchBotKinds.isBroughtIn("Blind Tilt", listed("Blind Tilt")));

            using var owner = new SOLNOTECSwitchBot();
            // A dual relay yields two relays, channels 1 and 2. Their IDs get ":1" and ":2", and
            // DeviceId stays D1.
            var dual = SwitchBotKinds.create(owner, listed("dualrelay"), null).Cast<SwitchBotRelay>().ToList();
            Assert.Equal(new[] { 1, 2 }, dual.Select(r => r.Channel));
            Assert.Equal(new[] { "D1:1", "D1:2" }, dual.Select(r => r.ID));
            Assert.All(dual, r => Assert.Equal("D1", r.DeviceId));
            // The hyphenated type still gives a tilting shade.
            Assert.True(Assert.IsType<SwitchBotShade>(SwitchBotKinds.create(owner, listed("blind-tilt"), null).Single()).isTilt);

            // A bot's mode can come from the status or from the list entry. Status switchMode
            // gives a relay, listed customizeMode with no status gives a button, and neither gives
            // nothing.
            Assert.Empty(SwitchBotKinds.create(owner, listed("bot"), json("{}")));
            Assert.IsType<SwitchBotRelay>(SwitchBotKinds.create(owner, listed("bot"), json("{mode:'switchMode'}")).Single());
            Assert.IsType<SwitchBotButton>(SwitchBotKinds.create(owner, listed("bot", ", mode:'customizeMode'"), null).Single());

            var meter = Assert.IsType<SwitchBotReadings>(SwitchBotKinds.create(owner, listed("datameterpluscb3"), null).Single());
            meter.apply(null, json("{CO2: 812.4, temperature: 20}"), 100);
            // CO2 812.4 is kept as the whole number 812.
            Assert.Equal(812, meter.airQuality.carbonDioxide);
        }

        [Fact]
        public void Availability_name_and_battery_follow_the_answers()
        {
            using var owner = new SOLNOTECSwitchBot();
            // Index 1 is channel 2, which is why the name gets the suffix "_2".
            var relay = SwitchBotKinds.create(owner, listed("dualrelay"), null)[1];
            var empty = json("{}");

            // The list entry's offline flag sets availability both ways.
            relay.apply(listed("dualrelay", ", offline:true"), empty, 100);
            Assert.False(relay.asBase.isAvailable);
            Assert.Equal("Kitchen_2", relay.asBase.Name);
            relay.apply(listed("dualrelay", ", offline:false"), empty, 100);
            Assert.True(relay.asBase.isAvailable);

            // In the status, isAbsent:true marks the device unavailable, a null status keeps
            // whatever was last set, and an empty status restores availability.
            relay.apply(null, json("{isAbsent:true}"), 100);
            Assert.False(relay.asBase.isAvailable);
            relay.apply(null, null, 100);   // no status keeps the previous value
            Assert.False(relay.asBase.isAvailable);
            relay.apply(null, empty, 100);
            Assert.True(relay.asBase.isAvailable);
            relay.apply(null, null, 100);
            Assert.True(relay.asBase.isAvailable);

            // A status field of 'noReply' also marks it unavailable.
            relay.apply(null, json("{status:'noReply'}"), 100);
            Assert.False(relay.asBase.isAvailable);
            relay.apply(null, empty, 100);
            // With no status, a third argument of 161 or 171 takes the device unavailable where
            // 100 does not.
            relay.apply(null, null, 161);
            Assert.False(relay.asBase.isAvailable);
            relay.apply(null, empty, 100);
            relay.apply(null, null, 171);
            Assert.False(relay.asBase.isAvailable);

            // Battery is kept within 0 to 100: 100.6 gives 100 and −3 gives 0. A missing key gives
            // null.
            Assert.Equal(100, SwitchBotDevice.battery(json("{battery:100.6}")));
            Assert.Equal(0, SwitchBotDevice.battery(json("{battery:-3}")));
            Assert.Null(SwitchBotDevice.battery(empty));
        }

        [Fact]
        public void Light_takes_the_colour_or_the_temperature_that_changed_and_keeps_its_level()
        {
            using var owner = new SOLNOTECSwitchBot();
            var light = (SwitchBotLight)SwitchBotKinds.create(owner, listed("light1"), null).Single();

            // a first white colour gives way to the temperature
            light.apply(null, json("{power:true, brightness:50, color:'255:255:255', colorTemperature:3000}"), 100);
            // On a first read the white colour 255:255:255 yields to the temperature, so the mode
            // is cct. Brightness 50 gives I 0.5.
            Assert.Equal(3000, light.T);
            Assert.Equal(SOLNOTECLightMode.cct, light.Mode);
            Assert.Equal(0.5, light.I, 3);

            // a changed colour alone
            light.apply(null, json("{power:true, brightness:50, color:'0:0:255', colorTemperature:3000}"), 100);
            // Only the colour changed, so hsv wins: 0:0:255 is hue 240 with saturation 1. The
            // level stays 0.5.
            Assert.Equal(SOLNOTECLightMode.hsv, light.Mode);
            Assert.Equal(240, light.H, 3);
            Assert.Equal(1, light.S, 3);
            Assert.Equal(0.5, light.I, 3);

            // a changed temperature alone
            light.apply(null, json("{power:true, brightness:50, color:'0:0:255', colorTemperature:5000}"), 100);
            // Only the temperature changed, so the mode goes back to cct even though the colour is
            // still present.
            Assert.Equal(5000, light.T);
            Assert.Equal(SOLNOTECLightMode.cct, light.Mode);

            // brightness 0 keeps the last level for the next switch-on
            light.apply(null, json("{power:false, brightness:0}"), 100);
            Assert.False(light.isOn);
            Assert.Equal(0, light.I);
            light.setOn();
            Assert.True(light.isOn);
            Assert.Equal(0.5, light.I, 3);
        }

        [Fact]
        public void Shade_keeps_a_commanded_move_for_two_stopped_polls_and_settles_near_the_command()
        {
            using var owner = new SOLNOTECSwitchBot();
            var shade = (SwitchBotShade)SwitchBotKinds.create(owner, listed("curtain1"), null).Single();
            // The same status is fed again and again to see how long a commanded move lasts.
            var away = json("{slidePosition:30, moving:false}");

            shade.apply(null, away, 100);
            Assert.Equal(0.7, shade.position, 3);   // a curtain reports how far it is closed
            // Not moving and between the ends reads as stopped.
            Assert.Equal(SOLNOTECMoveState.stopped, shade.state);

            shade.setPosition(0.3);
            // Going from 0.7 to 0.3 open lowers the position, so the state is closing.
            Assert.Equal(SOLNOTECMoveState.closing, shade.state);
            shade.apply(null, away, 100);
            Assert.Equal(SOLNOTECMoveState.closing, shade.state);
            shade.apply(null, away, 100);
            Assert.Equal(SOLNOTECMoveState.closing, shade.state);
            shade.apply(null, away, 100);
            // Two stopped reads keep the commanded move; the third settles it.
            Assert.Equal(SOLNOTECMoveState.stopped, shade.state);

            shade.setPosition(0.3);
            // 71 closed is 0.29 open, close enough to the commanded 0.3 that the first read
            // settles it.
            shade.apply(null, json("{slidePosition:71, moving:false}"), 100);
            Assert.Equal(SOLNOTECMoveState.stopped, shade.state);
            Assert.Equal(0.29, shade.position, 3);

            shade.apply(null, json("{slidePosition:100, moving:false}"), 100);
            // Fully closed reads as closed and counts as on.
            Assert.Equal(SOLNOTECMoveState.closed, shade.state);
            Assert.True(shade.isOn);
        }
    }
}
