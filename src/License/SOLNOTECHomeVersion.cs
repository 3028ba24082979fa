/*
 * Reads the control system's firmware version by running the SSMONITOR console command and parsing
 * its version line. The result is cached in static fields shared by all callers. Both public
 * methods take the same lock and trigger a read if none has succeeded yet. Until a read works,
 * calls return an empty version or the caller's unknown default.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    // the control system's version, read from the SSMONITOR console command
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole = null;
        public static Action<string, Exception> onException = null;

        static readonly object locking = new object();
        static string _version = string.Empty;      // e.g. "2.005.0001"
        static int _major = 0;                      // leading number — the firmware generation
        static int _minor = 0;                      // second number

        static int attempts = 0;                    // reads tried so far
        static int retryAt = 0;                     // Environment.TickCount of the last try

        // dotted version of the control system, or string.Empty until one is read
        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (locking)
            {
                pollHomeVersion();
                return _version;
            }
        }

        // true when the control system is at least major.minor — unknown when not read
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.atLeast {0}.{1}", major, minor));
            lock (locking)
            {
                pollHomeVersion();
                if (_version == string.Empty)
                    return unknown;
                // Major is compared first, then minor. With 2.005.0001 read, atLeast(2,5) and
                // atLeast(1,9) are true and atLeast(2,6) is false.
                return _major > major || (_major == major && _minor >= minor);
            }
        }

        // under the lock — three quick tries, then one a minute
        static void pollHomeVersion()
        {
            if (_version != string.Empty)
                return;                                 // read once, then settled
            // The first three calls each try at once. After that, a try happens only when 60000 ms
            // of TickCount have passed since the last one.
            if (attempts >= 3 && Environment.TickCount - retryAt < 60000)
                return;
            attempts++;
            retryAt = Environment.TickCount;

            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.pollHomeVersion — attempt {0}", attempts));
            try
            {
                string response = string.Empty;
                bool sent = CrestronConsole.SendControlSystemCommand("SSMONITOR", ref response);
                Match match = matchVersion(response);
                onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.pollHomeVersion — sent {0}, matched {1}", sent, match.Success));
                // A failed match leaves _version empty, so a later call tries again.
                if (!match.Success)
                    return;                             // retried later
                // Groups 2 and 3 are the first two numbers parsed as integers, so 005 becomes 5.
                // _version is set last, so a parse failure leaves it empty.
                _major = int.Parse(match.Groups[2].Value);
                _minor = int.Parse(match.Groups[3].Value);
                _version = match.Groups[1].Value;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECHomeVersion.pollHomeVersion", ex);
            }
        }

        // the version line of the SSMONITOR report
        static Match matchVersion(string response)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.matchVersion");
            Match match = Match.Empty;
            // The DM key is tried first, and the plain key is the fallback. The pattern needs
            // three dotted numbers after the colon and whitespace.
            foreach (string key in new string[] { "Control System/DM Version", "Control System Version" })
            {
                // A null response is matched as an empty string and fails.
                match = Regex.Match(response ?? string.Empty, Regex.Escape(key) + @":\s+((\d+)\.(\d+)\.\d+)");
                if (match.Success)
                    return match;
            }
            return match;
        }
    }

}
