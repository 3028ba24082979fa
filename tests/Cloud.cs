/*
 * Test helper: starts the stand-in cloud in-process on a free loopback port, on a copy of its data
 * file that a test may change while it runs, and waits for what the driver does in the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    public sealed class Cloud : IDisposable
    {
        public const string token = "test-token";
        public const string secret = "test-secret";

        public readonly SwitchBotCloud.SwitchBotCloud server;
        public readonly string dataFile = Path.GetTempFileName();

        public Cloud()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "cloud.json"), dataFile, true);
            server = new SwitchBotCloud.SwitchBotCloud(dataFile, token, secret);
            server.Start(SwitchBotCloud.SwitchBotCloud.FreePort());
        }

        public string Root { get { return server.Root; } }

        /// <summary>Edits one device entry of the data file.</summary>
        public void change(string id, Action<JObject> edit)
        {
            var data = JObject.Parse(File.ReadAllText(dataFile));
            edit(data["devices"].OfType<JObject>().First(d => (string)d["deviceId"] == id));
            File.WriteAllText(dataFile, data.ToString());
        }

        /// <summary>Whether the cloud received this command line within the time.</summary>
        public bool received(string line)
        {
            return waitFor(() => server.Received.Contains(line));
        }

        public static bool waitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            server.Stop();
            File.Delete(dataFile);
        }
    }
}
