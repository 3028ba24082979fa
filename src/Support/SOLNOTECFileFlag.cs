/*
 * Watches whether a file of a given name exists in a folder. Start checks at once and then every
 * second, raising onChanged with the new value on each change.
 */
using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action<bool> onChanged = null;

        public bool isSet { get; private set; }

        private readonly string path;
        private readonly object locking = new object();
        private readonly object checking = new object();
        private Timer timer;
        private bool disposed;

        public SOLNOTECFileFlag(string directory, string name)
        {
            path = Path.Combine(directory ?? string.Empty, name);
        }

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECFileFlag.Start " + path);

            check();
            lock (locking)
                if (!disposed && timer == null)
                    timer = new Timer(_ => check(), null, 1000, 1000);
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECFileFlag.Dispose " + path);

            lock (locking)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void check()
        {
            // Runs every second, so only a change is logged.
            bool changed = false;
            bool value = false;
            try
            {
                // Checks are serialised, so two changes are never raised out of order.
                lock (checking)
                {
                    if (disposed) return;
                    value = File.Exists(path);
                    changed = value != isSet;
                    isSet = value;
                    if (changed)
                    {
                        onConsole?.Invoke("SOLNOTECFileFlag.check " + path + " -> " + value);
                        onChanged?.Invoke(value);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileFlag.check " + path, ex);
            }
        }
    }
}
