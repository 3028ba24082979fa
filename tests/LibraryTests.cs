/*
 * Library jobs: AES-ECB, the control system's version, the debug switch and the JSON readers.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each test covers one helper, and two of them set static state and restore it in finally.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Convert.FromHexString turns hex text into bytes.
        /// </summary>
        static byte[] hex(string text) { return Convert.FromHexString(text); }

        [Fact]
        public void AesEcbEncryptsAndDecryptsWholeArraysRangesAndBlocks()
        {
            byte[] key = hex("000102030405060708090a0b0c0d0e0f");
            byte[] block = hex("00112233445566778899aabbccddeeff");
            // With padding off, one 16-byte block encrypts to exactly one block.
            Assert.Equal(hex("69c4e0d86a7b0430d8cdb78070b4c55a"), SOLNOTECAesEcb.encrypt(key, block, false));

            byte[] data = Enumerable.Range(0, 20).Select(i => (byte)(i * 7)).ToArray();
            byte[] sealedData = SOLNOTECAesEcb.encrypt(key, data);
            // By default padding is on: 20 bytes grow to two blocks, 32, and decrypting strips the
            // padding again.
            Assert.Equal(32, sealedData.Length);
            Assert.Equal(data, SOLNOTECAesEcb.decrypt(key, sealedData));

            byte[] blocks = block.Concat(data.Take(16)).ToArray();
            byte[] plain = SOLNOTECAesEcb.encrypt(key, blocks, false);
            // With padding off, a whole number of blocks keeps its length, 32 in and 32 out.
            Assert.Equal(32, plain.Length);
            Assert.Equal(blocks, SOLNOTECAesEcb.decrypt(key, plain, false));

            // the ranged overloads work on the slice only
            byte[] around = new byte[] { 9, 9, 9 }.Concat(data).Concat(new byte[] { 9 }).ToArray();
            // Offset 3 and length 20 pick out data exactly, so the result matches sealing data
            // alone; the same goes for decrypting at offset 2 with length 32.
            Assert.Equal(sealedData, SOLNOTECAesEcb.encrypt(key, around, 3, 20));
            byte[] sealedAround = new byte[] { 1, 2 }.Concat(sealedData).Concat(new byte[] { 3 }).ToArray();
            Assert.Equal(data, SOLNOTECAesEcb.decrypt(key, sealedAround, 2, 32));

            // The bare encryptor gives the same bytes as encrypt with padding off, and using
            // disposes the transform.
            using (var encryptor = SOLNOTECAesEcb.encryptor(key))
                Assert.Equal(SOLNOTECAesEcb.encrypt(key, blocks, false), encryptor.TransformFinalBlock(blocks, 0, 32));

            // without padding a part block is refused, and so is a key of a wrong length
            Assert.ThrowsAny<CryptographicException>(() => SOLNOTECAesEcb.encrypt(key, data, false));
            // A 15-byte key is not a valid AES length.
            Assert.ThrowsAny<CryptographicException>(() => SOLNOTECAesEcb.encrypt(new byte[15], block));
        }

        [Fact]
        public void HomeVersionIsUnknownUntilTheReportHoldsItsLine()
        {
            // Static state, at most three quick reads: the third is the one that succeeds.
            lock (CrestronConsole.Reports) CrestronConsole.Reports.Remove("SSMONITOR");
            try
            {
                // With no SSMONITOR report the version is the empty string.
                Assert.Equal("", SOLNOTECHomeVersion.version());

                lock (CrestronConsole.Reports) CrestronConsole.Reports["SSMONITOR"] = "Control System/DM Version: n/a";
                // The n/a line gives no version, and atLeast(2, 5, true) is expected to answer
                // true.
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 5, true));

                lock (CrestronConsole.Reports) CrestronConsole.Reports["SSMONITOR"] =
                    "Model: X\r\nControl System/DM Version: 2.005.0001 (Jan 01 2025)\r\nUptime: 1 day\r\n";
                // The version is the text after the label, up to the bracketed date.
                Assert.Equal("2.005.0001", SOLNOTECHomeVersion.version());
                // 2.005 compares as 2.5: at least 2.5 and 1.9, below 2.6.
                Assert.True(SOLNOTECHomeVersion.atLeast(2, 5));
                Assert.False(SOLNOTECHomeVersion.atLeast(2, 6));
                Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));
            }
            finally
            {
                // Removed again so that no later test sees this report.
                lock (CrestronConsole.Reports) CrestronConsole.Reports.Remove("SSMONITOR");
            }
        }

        [Fact]
        public void DebugSwitchFollowsTheFlagFilesAndAlsoOn()
        {
            // A unique folder keeps flag files from other runs out.
            string folder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The flag-file directory is static, so it is pointed here and set back to null in
            // finally.
            SOLNOTECLicenseFiles.directory = folder;
            var assembly = typeof(FillIns).Assembly;
            var changes = new ConcurrentQueue<bool>();
            var first = new SOLNOTECDebugSwitch(assembly, "test", false);
            var second = new SOLNOTECDebugSwitch(assembly, "test", false);
            var console = Console.Out;
            var printed = new StringWriter();
            // The switch prints from a background thread, so the capture writer is synchronized.
            Console.SetOut(TextWriter.Synchronized(printed));
            try
            {
                first.onChanged = value => changes.Enqueue(value);
                first.Start();
                Assert.False(first.isOn);

                string common = Path.Combine(folder, SOLNOTECLicenseFiles.debugName);
                File.WriteAllText(common, "");
                // The common debug flag file turns the switch on; deleting it turns it off, and
                // each change reaches onChanged.
                Assert.True(Cloud.waitFor(() => first.isOn && changes.Contains(true), 5000));
                File.Delete(common);
                Assert.True(Cloud.waitFor(() => !first.isOn && changes.Contains(false), 5000));
                // printouts end while debug is off and start again when it is back on
                first.Log("while off");

                // A second flag file named after the assembly turns debug on by itself.
                string driver = Path.Combine(folder, assembly.GetName().Name);
                File.WriteAllText(driver, "");
                Assert.True(Cloud.waitFor(() => first.isOn, 5000));
                first.Log("on again");
                Assert.True(Cloud.waitFor(() => printed.ToString().Contains("test on again"), 5000));
                // Log prints the switch's name before the message, and the message logged while
                // off never appears.
                Assert.DoesNotContain("while off", printed.ToString());
                File.Delete(driver);
                Assert.True(Cloud.waitFor(() => !first.isOn, 5000));
                // Exactly four changes, in order: common file on and off, then driver file on and
                // off.
                Assert.Equal(new[] { true, false, true, false }, changes.ToArray());

                bool flag = true;
                second.alsoOn = () => flag;
                second.Start();
                // With alsoOn answering true, the switch is on from Start with no flag file
                // present.
                Assert.True(second.isOn);
            }
            finally
            {
                first.Dispose();
                second.Dispose();
                Console.SetOut(console);
                SOLNOTECLicenseFiles.directory = null;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void JsonReadersFoldShapesAndFallBackOnlyForMissingKeys()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so the checks below show that the readers ignore
            // the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var status = JObject.Parse(@"{""o"":{""a"":1},""a"":[1],""n"":null,""t"":21.5,
                    ""on"":true,""one"":""1"",""yes"":""YES"",""off"":false,""zero"":0,""no"":""no"",""two"":""2"",
                    ""empty"":"""",""abc"":""abc""}");
                var listed = JObject.Parse(@"{""n"":""listed"",""mode"":""auto""}");

                // Objects, arrays and JSON null all read as empty text.
                Assert.Equal("", SwitchBotJson.text(status["o"]));
                Assert.Equal("", SwitchBotJson.text(status["a"]));
                Assert.Equal("", SwitchBotJson.text(status["n"]));
                // A number reads as "21.5", not "21,5".
                Assert.Equal("21.5", SwitchBotJson.text(status["t"]));
                Assert.Equal(21.5, SwitchBotJson.number(status["t"]));
                // A numeric string also reads as a number; empty or non-numeric text gives null.
                Assert.Equal(21.5, SwitchBotJson.number(new JValue("21.5")));
                Assert.Null(SwitchBotJson.number(status["empty"]));
                Assert.Null(SwitchBotJson.number(status["abc"]));

                // true, "1" and "YES" are true, and false, 0 and "no" are false. Anything else,
                // such as "2", gives null.
                foreach (string key in new[] { "on", "one", "yes" })
                    Assert.True(SwitchBotJson.flag(status[key]), key);
                foreach (string key in new[] { "off", "zero", "no" })
                    Assert.False(SwitchBotJson.flag(status[key]), key);
                Assert.Null(SwitchBotJson.flag(status["two"]));

                Assert.Equal("auto", (string)SwitchBotJson.field(status, listed, "mode"));
                // The fallback happens only when the key is missing from status. An explicit null
                // in status is returned as a JSON null and not replaced by the listed value.
                Assert.Equal(JTokenType.Null, SwitchBotJson.field(status, listed, "n").Type);
                Assert.Equal("auto", (string)SwitchBotJson.field(null, listed, "mode"));
                // With no fallback object and no key in status, the answer is null.
                Assert.Null(SwitchBotJson.field(status, null, "mode"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
