/*
 * Calls onTimedout on a thread of its own, every Start interval, or on a backoff schedule of
 * growing intervals after Failed. Passes run one after the other on that thread, so they never
 * overlap; PollNow wakes it for a pass at once.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        // the longest interval of the backoff schedule, in seconds
        public int backoffMaximum = 300;
        // passes run at below-normal priority
        public bool lowPriority = true;

        readonly AutoResetEvent wake = new AutoResetEvent(false);
        Thread thread;
        volatile bool disposed;
        int seconds;
        volatile int current;

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start {seconds}");

            if (disposed) return;

            this.seconds = Math.Max(1, seconds);
            current = this.seconds;

            if (thread != null) return;

            thread = new Thread(run)
            {
                IsBackground = true,
                Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
            };
            thread.Start();
        }

        /// <summary>The next interval is the next step of the backoff schedule.</summary>
        public void Failed()
        {
            current = Math.Min(Math.Max(1, backoffMaximum), current * 2);

            onConsole?.Invoke($"SOLNOTECPolling.Failed next in {current}s");
        }

        /// <summary>Back to the Start interval.</summary>
        public void Succeeded()
        {
            current = seconds;
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow");

            if (!disposed) wake.Set();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose");

            disposed = true;
            wake.Set();
        }

        void run()
        {
            while (true)
            {
                // waits out the current interval, also when Failed lengthens it meanwhile
                Stopwatch waited = Stopwatch.StartNew();
                bool woken = false;
                while (!woken && waited.Elapsed.TotalSeconds < current)
                    woken = wake.WaitOne(TimeSpan.FromSeconds(Math.Max(0, current - waited.Elapsed.TotalSeconds)));
                if (disposed) return;

                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onTimedout", e); }
            }
        }
    }
}
