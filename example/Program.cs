/*
 * The start: does the host's part for the driver and no more. It writes the fill-in file that
 * points the driver at the given API root, creates the platform, applies the account step, applies
 * each paired device as it is handed over, prints the paired devices and their state changes, and
 * drives a paired device's set operations from lines typed on standard input:
 *   <device number> <operation> [values]   list   quit
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SwitchBot.Platform;

namespace Example
{
    public static class Program
    {
        private static readonly List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>> devices = new List<KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>>();

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: example <api root> <token> <secret>");
                return 2;
            }

            // The fill-in file lies beside the driver assembly, under the driver's own name and key.
            var folder = Path.GetDirectoryName(typeof(Platform).Assembly.Location);
            File.WriteAllText(Path.Combine(folder, av.my(-52962099) + ".json"), new JObject { [av.my(-52962975)] = args[0] }.ToString());

            var resources = new DriverImplementationResources();
            resources.PairedDeviceAdded += paired;

            var platform = new Platform(new DriverControllerCreationArgs("switchbot"), resources);

            // The host fills the first two text fields (token, secret) and leaves the rest at their defaults.
            var fields = platform._config().Items.Where(i => i.Kind == "string").ToList();
            var values = new Dictionary<string, DriverEntityValue?>
            {
                { fields[0].Key, new DriverEntityValue(args[1]) },
                { fields[1].Key, new DriverEntityValue(args[2]) }
            };
            var errors = platform.ApplyConfiguration(default(DataDrivenConfigurationController.ApplyConfigurationAction), CPLLCSDKPlatform.accountStep, values);
            foreach (var e in errors ?? new ConfigurationItemErrors())
                Console.WriteLine("error on " + e.Key + ": " + e.Value);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                if (words[0] == "list")
                {
                    lock (devices)
                        for (int i = 0; i < devices.Count; i++)
                            print(i + 1, devices[i].Value, devices[i].Key);
                    continue;
                }
                int number;
                ConfigurableDriverEntity device = null;
                lock (devices)
                    if (int.TryParse(words[0], out number) && number >= 1 && number <= devices.Count)
                        device = devices[number - 1].Key;
                if (device == null)
                {
                    Console.WriteLine("unknown device " + words[0]);
                    continue;
                }
                if (words.Length < 2 || !drive(model(device), words[1], numbers(words.Skip(2)), words.Skip(2).FirstOrDefault()))
                    Console.WriteLine("unknown operation '" + string.Join(" ", words.Skip(1)) + "' for device " + words[0]);
            }

            platform.Dispose();
            return 0;
        }

        // A paired device handed over: listed, watched, and applied as the host does.
        private static void paired(ConfigurableDriverEntity device, DeviceUxCategory category)
        {
            int number;
            lock (devices)
            {
                devices.Add(new KeyValuePair<ConfigurableDriverEntity, DeviceUxCategory>(device, category));
                number = devices.Count;
            }
            print(number, category, device);
            device.StateChanged += (sender, e) => Console.WriteLine("changed " + number + ": " + device);
            device.ApplyConfiguration(default(DataDrivenConfigurationController.ApplyConfigurationAction), "device", new Dictionary<string, DriverEntityValue?>());
        }

        private static void print(int number, DeviceUxCategory category, ConfigurableDriverEntity device)
        {
            Console.WriteLine(number + " " + category + " " + device);
        }

        // The values of an operation as numbers, or none when any of them is not a number.
        private static double[] numbers(IEnumerable<string> words)
        {
            var value = new List<double>();
            foreach (var word in words)
            {
                double number;
                if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return new double[0];
                value.Add(number);
            }
            return value.ToArray();
        }

        private static SOLNOTECBaseDevice model(ConfigurableDriverEntity device)
        {
            return ((CPLLCSDKExtensionBase)device).Device;
        }

        // One typed operation on a device model; false when the model has no such operation.
        private static bool drive(SOLNOTECBaseDevice device, string operation, double[] value, string word)
        {
            switch (device)
            {
                case SOLNOTECLightDevice light when operation == "on": light.setOn(); return true;
                case SOLNOTECLightDevice light when operation == "off": light.setOff(); return true;
                case SOLNOTECLightDevice light when operation == "level" && value.Length == 1: light.I = value[0] / 100; light.setI(); return true;
                case SOLNOTECLightDevice light when operation == "color" && value.Length == 2: light.H = value[0]; light.S = value[1] / 100; light.setHSV(); return true;
                case SOLNOTECLightDevice light when operation == "temp" && value.Length == 1: light.T = (int)value[0]; light.setT(); return true;
                case SOLNOTECLockDevice door when operation == "lock": door.setLock(); return true;
                case SOLNOTECLockDevice door when operation == "unlock": door.setUnlock(); return true;
                case SOLNOTECCoverDevice cover when operation == "position" && value.Length == 1: cover.setPosition(value[0] / 100); return true;
                case SOLNOTECCoverDevice cover when operation == "open": cover.setOpen(); return true;
                case SOLNOTECCoverDevice cover when operation == "close": cover.setClose(); return true;
                case SOLNOTECCoverDevice cover when operation == "stop": cover.setStop(); return true;
                case SOLNOTECFanDevice fan when operation == "on": fan.setClose(); return true;
                case SOLNOTECFanDevice fan when operation == "off": fan.setOpen(); return true;
                case SOLNOTECFanDevice fan when operation == "speed" && value.Length == 1: fan.setFanSpeed((long)value[0]); return true;
                case SOLNOTECFanDevice fan when operation == "preset" && word != null: fan.setFanPreset(word); return true;
                case SOLNOTECRelayDevice relay when operation == "on": relay.setClose(); return true;
                case SOLNOTECRelayDevice relay when operation == "off": relay.setOpen(); return true;
                case SOLNOTECListButtonsDevice buttons when operation == "press" && value.Length == 1: buttons.setPress((int)value[0], null); return true;
            }
            return false;
        }
    }
}
