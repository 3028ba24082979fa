/*
 * A periodic timer that calls onTimedout every started period, never below minimum. Failed doubles
 * the period up to backoffMaximum, Succeeded returns to the started period, and PollNow fires at
 * once on a worker thread. Callbacks never overlap: a tick that finds one running is skipped.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action onTimedout = null;

        public bool lowPriority = false;        // kept for callers; thread-pool ticks run at normal priority
        public int minimum = 1;                 // seconds, the shortest period
        public int backoffMaximum = 0;          // seconds, the longest backed-off period; 0 = no backoff

        private readonly object locking = new object();
        private Timer timer;
        private int started;                    // seconds given to Start, floored at minimum
        private int current;                    // seconds of the period in force
        private int running;                    // 1 while onTimedout runs
        private bool disposed;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start " + seconds + " s");

            lock (locking)
            {
                if (disposed) return;
                started = Math.Max(seconds, Math.Max(minimum, 1));
                current = started;
                if (timer == null)
                    timer = new Timer(_ => fire(), null, Timeout.Infinite, Timeout.Infinite);
                change();
            }
        }

        public void Failed()
        {
            onConsole?.Invoke("SOLNOTECPolling.Failed");

            lock (locking)
            {
                if (disposed || timer == null || backoffMaximum <= current) return;
                current = Math.Min(current * 2, backoffMaximum);
                change();
            }
        }

        public void Succeeded()
        {
            onConsole?.Invoke("SOLNOTECPolling.Succeeded");

            lock (locking)
            {
                // An unchanged period is left alone, so the next tick is not pushed back.
                if (disposed || timer == null || current == started) return;
                current = started;
                change();
            }
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow");

            if (disposed) return;
            ThreadPool.QueueUserWorkItem(_ => fire());
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose");

            lock (locking)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }

        private void change()
        {
            onConsole?.Invoke("SOLNOTECPolling.change " + current + " s");

            timer.Change(current * 1000L, current * 1000L);
        }

        private void fire()
        {
            onConsole?.Invoke("SOLNOTECPolling.fire");

            if (disposed) return;
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                onConsole?.Invoke("SOLNOTECPolling.fire - still running, tick skipped");
                return;
            }
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECPolling.fire ", ex);
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }
    }
}
