/*
 * Decides whether a driver's debug output is on and starts its console logger when it is. Debug is
 * on while any of these holds: it was requested at construction, one of two flag files is set, or
 * the alsoOn callback returns true. The flag files and a polling timer both call activateDebug,
 * which recomputes the whole condition under a lock and raises onChanged only on a real change.
 * Start must follow construction and the setup of alsoOn, because polling is created only if
 * alsoOn is already set.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable 
    {
        public System.Action<bool> onChanged = null;            // signal that the debug state changed

        public System.Action<string, Exception> onException = null;
        public System.Action<string> onConsole = null;

        /// <summary>
        /// Read once in Start to decide whether polling is created, so it must be set before Start.
        /// </summary>
        public Func<bool> alsoOn = null;            // another debug condition - debug is on when true

        private SOLNOTECLogger _logger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger { get { return _logger; } private set { _logger = value; } }

        private bool _isOn = false;                 // debug state
        public bool isOn { get { return _isOn; } private set { _isOn = value; } }
        
        private Assembly assembly;                  // what tells the name of driver's exe

        private string _driverVersion = "unknown";       // driver identity for prints - filled when starting
        public string driverVersion { get { return _driverVersion; } private set { _driverVersion = value; } }

        private object locking = new object();              // buffer will not change while activating and deactivating

        private SOLNOTECFileFlag fileDebugDriver = null;       // file state for debug - enables module, in a folder
        private SOLNOTECFileFlag fileDebugCommon = null;       // file state for debug - enables module, in a folder
        private SOLNOTECPolling pollingDebugOn = null;         // polls the alsoOn condition

        private bool debugOn = false;               // last result of the alsoOn condition
        private bool disposed = false;              // stops increasing timers - activate, deactivate, while shutting down

        private string module;            // how debug report shows owner
        private bool atStart;          // debug stays on from construction

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;
            isOn = atStart;

            // Logging starts right away when atStart is set, before Start has read the driver
            // version.
            if (isOn)
                activateLogger();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
            // Set first, so callbacks that arrive while the pollers shut down return early in
            // pollDebugOn and activateDebug.
            disposed = true;
            pollingDebugOn?.Dispose();
            fileDebugDriver?.Dispose();
            fileDebugCommon?.Dispose();
            this.Logger?.Stop();        // prints will not be added to buffer
        }

        public void Start()     // after initialize
        {
            string driver = assembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
            // An empty version is shown as unknown in the console lines.
            if (driverVersion == string.Empty)
                driverVersion = "unknown";
            onConsole?.Invoke("SOLNOTECDebugSwitch.Start - " + driver);

            if (atStart)
                CrestronConsole.PrintLine(module + " " + driverVersion + " started with debug on");

            // Two flags are watched in the same directory, one named after the driver assembly and
            // one with a shared name. Either a per-driver flag or the common flag turns debug on.
            fileDebugDriver = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.directory, driver);
            fileDebugCommon = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.directory, SOLNOTECLicenseFiles.debugName);
            SOLNOTECFileFlag[] readers = new SOLNOTECFileFlag[] { fileDebugDriver, fileDebugCommon };
            foreach (SOLNOTECFileFlag reader in readers)
            {
                reader.onException = (message, exception) => onFlagException(message, exception);
                // The flag value itself is ignored, because activateDebug reads both flags again.
                reader.onChanged = (value) => activateDebug(value);
                reader.Start();
            }

            if (alsoOn == null)
                return;     // no other debug will be used - flag files will work well

            pollingDebugOn = new SOLNOTECPolling();
            pollingDebugOn.lowPriority = false;
            pollingDebugOn.onException = (message, exception) => onPollingException(message, exception);
            pollingDebugOn.onTimedout = () => pollDebugOn();
            // pollDebugOn is also called directly, so the first alsoOn result applies without
            // waiting for the first timeout.
            pollingDebugOn.Start(30);
            pollDebugOn();          // debug is also on, when alsoOn is true
        }

        void pollDebugOn()
        {
            if (disposed)
                return;
            bool on = false;
            try
            {
                // A throwing alsoOn is reported and counts as off.
                on = alsoOn?.Invoke() ?? false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECDebugSwitch.pollDebugOn ", ex);
            }
            // Only a change in the alsoOn result triggers a recalculation.
            if (on == debugOn)
                return;
            debugOn = on;
            activateDebug();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        void activateDebug()        // works from flag files and polling
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.activateDebug");

            if (disposed) return;

            bool debugNow;
            lock (locking) 
            {
                // With atStart set this is always true, so debug that began at construction never
                // turns off.
                debugNow = atStart || debugOn || (fileDebugDriver?.isSet ?? false) || (fileDebugCommon?.isSet ?? false);
                if (debugNow == isOn)
                    return;
                CrestronConsole.PrintLine(module + " " + driverVersion + " debug was " + (debugNow ? "off" : "on"));
                // Turning on starts the logger and turning off stops it. onChanged is raised after
                // the lock is released.
                isOn = debugNow;               // turn on and off will not happen at the same time
                if (debugNow)
                    activateLogger();           // driver starts printouts
                else
                    Logger.Stop();              // driver printouts end
            }

            onChanged?.Invoke(debugNow);
        }

        void activateLogger()
        {
            Logger.Start();
            // The display handler is set only once, so repeated activations keep printing to the
            // console with the module prefix.
            if (Logger.displayMessage == null)
                Logger.displayMessage = (message) => log(message);
        }

        void onFlagException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }

        void activateDebug(bool value)     // works from FileFlags in Start
        {
            activateDebug();
        }

        void onPollingException(string message, Exception exception)     // works from polling
        {
            // Polling errors are only reported; they do not change the debug state.
            onException?.Invoke(message, exception);
        }

        void log(string message)        // goes to console
        {
            CrestronConsole.PrintLine(module + " " + message);
        }
    }
}
