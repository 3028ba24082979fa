/*
 * A timer that starts at construction and calls its action once after the given seconds, or every
 * that many seconds when repeat is set. Dispose cancels it, so an action not yet fired never fires.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        private readonly Action action;
        private readonly object locking = new object();
        private Timer timer;
        private bool disposed;

        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool lowPriority)
        {
            this.action = action;
            long due = Math.Max(seconds, 0) * 1000L;
            lock (locking)
                timer = new Timer(_ => fire(), null, due, repeat && due > 0 ? due : Timeout.Infinite);
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECTimer.Dispose");

            lock (locking)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void fire()
        {
            onConsole?.Invoke("SOLNOTECTimer.fire");

            // The lock is not held while the action runs, so the action may dispose this timer.
            lock (locking)
                if (disposed) return;
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTimer.fire ", ex);
            }
        }
    }
}
