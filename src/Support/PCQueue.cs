/*
 * A producer/consumer queue with one background worker thread that hands each item, in order, to
 * onDequeued. TryEnqueue refuses when capacity items are waiting or after Stop. Stop does not wait
 * for the worker; with drain it lets the waiting items run first, without it drops them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T>
    {
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action<T> onDequeued = null;

        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;
        private readonly string name;
        private bool stopped;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.capacity = capacity;
            var worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        public bool TryEnqueue(T item)
        {
            onConsole?.Invoke("PCQueue.TryEnqueue " + name);

            lock (items)
            {
                if (stopped || items.Count >= capacity) return false;
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        public void Stop(bool drain)
        {
            onConsole?.Invoke("PCQueue.Stop " + name + (drain ? " (drain)" : " (drop)"));

            lock (items)
            {
                stopped = true;
                if (!drain) items.Clear();
                Monitor.PulseAll(items);
            }
        }

        private void work()
        {
            onConsole?.Invoke("PCQueue.work " + name);

            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !stopped)
                        Monitor.Wait(items);
                    // After Stop the worker ends once nothing is left; a Stop without drain
                    // has already emptied the queue.
                    if (items.Count == 0) return;
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("PCQueue.work " + name + " ", ex);
                }
            }
        }
    }
}
