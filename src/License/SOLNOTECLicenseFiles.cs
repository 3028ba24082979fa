/*
 * Where the drivers' flag files lie and what they are called: the folder (the working folder
 * unless set), the name of the debug flag that every driver shares, and a driver's version text.
 */
using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole = null;

        private static string _directory = null;

        // the folder of the flag files - the working folder until one is set
        public static string directory
        {
            get { return _directory ?? Directory.GetCurrentDirectory(); }
            set { _directory = value; }
        }

        // the flag file that turns debug on in every driver
        public static string debugName { get { return "SOLNOTECDebug"; } }

        // the driver's version as its assembly states it, or empty when it states none
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
            var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
                return informational;
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
