/*
 * Stand-in for the host SDK's console: PrintLine writes to standard output, and
 * SendControlSystemCommand answers with the report text that the host side has set for a command.
 */
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// The control system's console reports, by command; the host side sets them.
        /// </summary>
        public static readonly Dictionary<string, string> Reports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        public static bool SendControlSystemCommand(string command, ref string response)
        {
            string report;
            lock (Reports)
            {
                if (!Reports.TryGetValue(command ?? string.Empty, out report))
                    return false;
            }
            response = report;
            return true;
        }
    }
}
