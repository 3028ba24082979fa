/*
 * A buffered line logger. While started, Log queues each line and a background worker hands the
 * lines in order to displayMessage; while stopped, Log drops the line. Stop lets the worker finish
 * what is already buffered.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action<string> displayMessage = null;

        private readonly object locking = new object();
        private PCQueue<string> queue;

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECLogger.Start");

            lock (locking)
            {
                if (queue != null) return;
                queue = new PCQueue<string>("SOLNOTECLogger", ThreadPriority.BelowNormal, int.MaxValue);
                queue.onException = onException;
                queue.onDequeued = line => displayMessage?.Invoke(line);
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECLogger.Stop");

            lock (locking)
            {
                queue?.Stop(true);
                queue = null;
            }
        }

        public void Log(string message)
        {
            // No onConsole line here: a console routed to this logger would log its own lines.
            var current = queue;
            current?.TryEnqueue(message);
        }
    }
}
