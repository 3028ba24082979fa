/*
 * The platform layer as the host runs it: Platform created with the host's args and resources,
 * the account step applied, the paired extensions handed back, driven and updated, against the
 * stand-in cloud.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using Xunit;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SwitchBot.Platform;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each test builds a Platform the way the host does and drives it only through what the host
    /// would call.
    /// </summary>
    public class PlatformTests
    {
        /// <summary>
        /// The default value of the action type, passed wherever ApplyConfiguration asks for one.
        /// </summary>
        private static readonly DataDrivenConfigurationController.ApplyConfigurationAction setup = default(DataDrivenConfigurationController.ApplyConfigurationAction);

        /// <summary>A platform counting its finished links.</summary>
        private class CountingPlatform : Platform
        {
            /// <summary>
            /// Counts onEnd calls; the base method still runs after each count.
            /// </summary>
            public int links;

            public CountingPlatform(DriverImplementationResources resources) : base(new DriverControllerCreationArgs("test"), resources) { }

            public override void onEnd() { links++; base.onEnd(); }
        }

        /// <summary>An extension whose display and licence hooks a test can reach.</summary>
        private class ProbeExtension : CPLLCSDKPlatformExtension
        {
            /// <summary>
            /// Counts onLicenseExpired calls, again without skipping the base method.
            /// </summary>
            public int expired;

            public ProbeExtension(CPLLCSDKPlatform owner) : base(owner, "probe") { }

            /// <summary>
            /// Display lines are established first and only then added.
            /// </summary>
            public void establish(params KeyValuePair<string, string>[] lines) { establishDisplay(lines); addDisplayLines(); }
            public List<KeyValuePair<string, string>> lines() { return displayLines(); }
            protected override void onLicenseExpired() { expired++; base.onLicenseExpired(); }
        }

        /// <summary>
        /// The file is written before the Platform is built, so the constructor can read it. With
        /// no cloud, a fixed loopback address is written, for tests that never link.
        /// </summary>
        private static CountingPlatform create(Cloud cloud, DriverImplementationResources resources)
        {
            // The fill-in file beside the driver points it at the stand-in.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, av.my(-52962099) + ".json"), new JObject { [av.my(-52962975)] = cloud == null ? "http://127.0.0.1:9/" : cloud.Root }.ToString());
            return new CountingPlatform(resources);
        }

        /// <summary>
        /// Both credential keys are filled first, and any options are added or overwrite them. The
        /// result is the error map, which is null when the values are accepted.
        /// </summary>
        private static ConfigurationItemErrors account(Platform platform, string token, string secret, params KeyValuePair<string, object>[] options)
        {
            var values = new Dictionary<string, DriverEntityValue?> { { av.my(-53019534), new DriverEntityValue(token) }, { av.my(-52962398), new DriverEntityValue(secret) } };
            foreach (var option in options)
                values[option.Key] = new DriverEntityValue(option.Value);
            return platform.ApplyConfiguration(setup, CPLLCSDKPlatform.accountStep, values);
        }

        /// <summary>
        /// First fails when no pair has this ControllerId; as T gives null when the paired object
        /// is of another class.
        /// </summary>
        private static T paired<T>(DriverImplementationResources resources, string id) where T : class
        {
            return resources.PairedDevices.Select(p => p.Key).First(p => p.ControllerId == id) as T;
        }

        [Fact]
        public void AccountStepPairsEachDeviceWithItsClassAndCategory()
        {
            using (var cloud = new Cloud())
            {
                var resources = new DriverImplementationResources();
                using (var platform = create(cloud, resources))
                {
                    Assert.Null(account(platform, Cloud.token, Cloud.secret));
                    // Pairing finishes in the background, so the test waits for all 17 pairs.
                    Assert.True(Cloud.waitFor(() => resources.PairedDevices.Count == 17));

                    var pairs = resources.PairedDevices.ToDictionary(p => p.Key.ControllerId, p => p);
                    Assert.IsType<CPLLCSDKPairedLight>(pairs["LIGHT1"].Key);
                    Assert.Equal(DeviceUxCategory.Lighting, pairs["LIGHT1"].Value);
                    Assert.IsType<CPLLCSDKPairedLock>(pairs["LOCK1"].Key);
                    Assert.IsType<CPLLCSDKPairedShade>(pairs["CURTAIN1"].Key);
                    Assert.Equal(DeviceUxCategory.GarageDoor, pairs["GARAGE1"].Value);
                    // A garage pairs as an entry with the GarageDoor category.
                    Assert.IsType<CPLLCSDKPairedEntry>(pairs["GARAGE1"].Key);
                    Assert.IsType<CPLLCSDKPairedFan>(pairs["FAN1"].Key);
                    // RELAY1 pairs as an outlet, while channel 2 of the dual relay and the
                    // switch-mode bot pair as switches.
                    Assert.IsType<CPLLCSDKPairedOutlet>(pairs["RELAY1"].Key);
                    Assert.Equal(DeviceUxCategory.Outlet, pairs["RELAY1"].Value);
                    Assert.IsType<CPLLCSDKPairedSwitch>(pairs["DUAL1:2"].Key);
                    Assert.IsType<CPLLCSDKPairedSwitch>(pairs["BOT2"].Key);
                    Assert.Equal(DeviceUxCategory.Switch, pairs["BOT2"].Value);
                    Assert.IsType<CPLLCSDKPairedButtonList>(pairs["BOT1"].Key);
                    // Five sensor objects, each in the Sensor category.
                    Assert.Equal(5, pairs.Values.Count(p => p.Key is CPLLCSDKPairedSensor && p.Value == DeviceUxCategory.Sensor));
                    var scenes = (CPLLCSDKPairedButtonList)pairs["scenes"].Key;
                    // One row per scene.
                    Assert.Equal(2, scenes.rows.Count);

                    // The host applies the scenes: the page is built with one button per scene.
                    Assert.Null(scenes.ApplyConfiguration(setup, "device", new Dictionary<string, DriverEntityValue?>()));
                    Assert.Equal(2, scenes.page.List.number);
                    Assert.True(scenes.page.isInitialized);
                }
            }
        }

        [Fact]
        public void BlankCredentialsAreRefusedOnBothFieldsAndPairNothing()
        {
            var resources = new DriverImplementationResources();
            using (var platform = create(null, resources))
            {
                var errors = account(platform, "  ", Cloud.secret);
                // Even with only the token blank, both credential keys get an error, compared here
                // in sorted order.
                Assert.Equal(new[] { av.my(-52962398), av.my(-53019534) }, errors.Keys.OrderBy(k => k));
                // An empty secret is refused as well.
                Assert.NotNull(account(platform, Cloud.token, string.Empty));
                // The pause gives any background pairing time to show before checking that nothing
                // was paired or linked.
                System.Threading.Thread.Sleep(300);
                Assert.Empty(resources.PairedDevices);
                Assert.Null(platform.linkedKey);
            }
        }

        [Fact]
        public void ReapplyingTheSameValuesDoesNotRelink()
        {
            using (var cloud = new Cloud())
            {
                var resources = new DriverImplementationResources();
                using (var platform = create(cloud, resources))
                {
                    account(platform, Cloud.token, Cloud.secret);
                    // One finished link after the first apply.
                    Assert.True(Cloud.waitFor(() => platform.links == 1));
                    account(platform, Cloud.token, Cloud.secret);
                    // The same values applied again finish no second link, and the pairs stay at
                    // 17.
                    System.Threading.Thread.Sleep(500);
                    Assert.Equal(1, platform.links);
                    Assert.Equal(17, resources.PairedDevices.Count);
                }
            }
        }

        [Fact]
        public void PairedDeviceCommandReachesTheCloudAndItsStatusReachesTheHost()
        {
            using (var cloud = new Cloud())
            {
                var resources = new DriverImplementationResources();
                using (var platform = create(cloud, resources))
                {
                    account(platform, Cloud.token, Cloud.secret);
                    Assert.True(Cloud.waitFor(() => resources.PairedDevices.Count == 17));
                    var shade = paired<CPLLCSDKPairedShade>(resources, "CURTAIN1");
                    var changes = 0;
                    shade.StateChanged += (s, e) => changes++;

                    // The curtain reports it reached 30 % open; the follow-up read brings that to the host.
                    cloud.change("CURTAIN1", d => d["status"]["slidePosition"] = 70);
                    shade.pairedDevice.setPosition(0.3);
                    Assert.True(cloud.received("command CURTAIN1 setPosition 70,ff,ff"));
                    // A wider 15 s budget, since the settled state has to pass through the paired
                    // shade to the host.
                    Assert.True(Cloud.waitFor(() => changes > 0 && shade.pairedDevice.state == SOLNOTECMoveState.stopped, 15000));
                    // Position is read through the cover base class: 70 closed is 0.3 open.
                    Assert.Equal(0.3, ((SOLNOTECCoverDevice)shade.pairedDevice).position, 3);

                    paired<CPLLCSDKPairedButtonList>(resources, "scenes").pairedDevice.setPress(0, null);
                    Assert.True(cloud.received("scene S1 execute"));
                }
            }
        }

        [Fact]
        public void OptionsDecideWhatIsPairedAndHow()
        {
            using (var cloud = new Cloud())
            {
                var resources = new DriverImplementationResources();
                using (var platform = create(cloud, resources))
                {
                    // Native sensors and native fans are off, devices are paired as lights, and
                    // tempScale is false.
                    account(platform, Cloud.token, Cloud.secret,
                        new KeyValuePair<string, object>(CPLLCSDKPlatformConfig.nativeSensorsKey, false),
                        new KeyValuePair<string, object>(CPLLCSDKPlatformConfig.nativeFansKey, false),
                        new KeyValuePair<string, object>(CPLLCSDKPlatformConfig.asLightsKey, true),
                        new KeyValuePair<string, object>(CPLLCSDKPlatformConfig.tempScaleKey, false));
                    Assert.True(Cloud.waitFor(() => platform.links == 1));
                    var categories = resources.PairedDevices.Select(p => p.Value).ToList();
                    // These options leave 11 pairs instead of 17, with no sensor, fan or outlet
                    // category and five lights.
                    Assert.Equal(11, categories.Count);
                    Assert.DoesNotContain(DeviceUxCategory.Sensor, categories);
                    Assert.DoesNotContain(DeviceUxCategory.Fan, categories);
                    Assert.DoesNotContain(DeviceUxCategory.Outlet, categories);
                    Assert.Equal(5, categories.Count(c => c == DeviceUxCategory.Lighting));

                    // Fahrenheit: a sensor paired now gives the host 21.5 C as 70.7 F.
                    var meter = new SwitchBotReadings(new SOLNOTECSwitchBot(), new JObject { ["deviceId"] = "M2", ["deviceType"] = "datameter" }, SwitchBotSensorKind.none) { temperature = 21.5 };
                    // 21.5 °C × 9/5 + 32 = 70.7 °F.
                    Assert.Equal(70.7, new CPLLCSDKPairedSensor(platform, meter, false, SOLNOTECSensorKind.none, null, null, null, null, null, null, null).temperature, 3);
                }
            }
        }

        [Fact]
        public void DebugFlagFileTurnsTheConsoleOnAndTellsTheExtensions()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The flag-file directory is static, so it points at this folder until finally resets
            // it.
            SOLNOTECLicenseFiles.directory = folder;
            try
            {
                using (var cloud = new Cloud())
                {
                    var resources = new DriverImplementationResources();
                    using (var platform = create(cloud, resources))
                    {
                        account(platform, Cloud.token, Cloud.secret);
                        Assert.True(Cloud.waitFor(() => resources.PairedDevices.Count == 17));
                        var light = paired<CPLLCSDKPairedLight>(resources, "LIGHT1");
                        // The console hook is unset while no debug flag exists.
                        Assert.Null(platform.onConsole);

                        File.WriteAllText(Path.Combine(folder, SOLNOTECLicenseFiles.debugName), string.Empty);
                        // The common debug flag sets the platform's console hook and puts the
                        // paired light into testing; deleting the flag clears both.
                        Assert.True(Cloud.waitFor(() => platform.onConsole != null && light.isTesting));

                        File.Delete(Path.Combine(folder, SOLNOTECLicenseFiles.debugName));
                        Assert.True(Cloud.waitFor(() => platform.onConsole == null && !light.isTesting));
                    }
                }
            }
            finally
            {
                SOLNOTECLicenseFiles.directory = null;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void InterlockedListMakesTheModeCurrent()
        {
            using (var platform = create(null, new DriverImplementationResources()))
            {
                // An interlocked list over two modes, starting at eco.
                var list = new CPLLCSDKPairedButtonList(platform, new SOLNOTECListButtonsDevice { ID = "modes" }, "mode", new[] { "eco", "boost" }, "eco", 2, false, null);
                var changes = 0;
                list.StateChanged += (s, e) => changes++;
                // Applying the device step builds the page.
                list.ApplyConfiguration(setup, "device", new Dictionary<string, DriverEntityValue?>());

                var page = Assert.IsType<CPLLCSDKDeviceListInterlock>(list.page);
                Assert.Equal("eco", page.Current);
                // Choosing a mode makes it current and raises StateChanged.
                page.setMode("boost");
                Assert.Equal("boost", page.Current);
                Assert.True(changes > 0);
            }
        }

        [Fact]
        public void PairedObjectOfAnUnknownTypeIsNull()
        {
            using (var platform = create(null, new DriverImplementationResources()))
                Assert.Null(PlatformPair.CreatePairedObject("NoSuchPairedType", platform, new SOLNOTECBaseDevice()));
        }

        [Fact]
        public void ExtensionDisplayLinesAndLicenceState()
        {
            using (var platform = create(null, new DriverImplementationResources()))
            {
                var extension = new ProbeExtension(platform);
                extension.establish(new KeyValuePair<string, string>("temperature", "21"), new KeyValuePair<string, string>("humidity", null));
                // A null value is shown as empty text.
                Assert.Equal(new[] { "temperature=21", "humidity=" }, extension.lines().Select(l => l.Key + "=" + l.Value));

                // Lines are found by their title: an unknown one changes nothing, a known one reaches the host.
                var title = extension.hostDisplay.Lines[0][0];
                // An unknown title changes no line; the known title updates both the extension's
                // line and the host's.
                extension.setDisplay("no such title", "x");
                extension.setDisplay(title, "22");
                Assert.Equal("temperature=22", extension.lines().Select(l => l.Key + "=" + l.Value).First());
                Assert.Equal("22", extension.hostDisplay.Lines[0][3]);

                // A lost licence disables the extension and calls onLicenseExpired once, and a
                // regained licence enables it again.
                extension.onLicenseStateChanged(false);
                Assert.False(extension.isLicensed);
                Assert.False(extension.isEnabled);
                Assert.Equal(1, extension.expired);
                extension.onLicenseStateChanged(true);
                Assert.True(extension.isLicensed && extension.isEnabled);
            }
        }
    }
}
