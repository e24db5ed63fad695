// Replacement for the Spyder client library's worker, written from what Preset Recall calls;
// it is not the maker's library.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Spyder.Client.Threading.Tasks
{
    /// <summary>
    /// Runs work on a background thread each period, or at once when signalled.
    /// </summary>
    public class AutoResetWorker
    {
        private readonly AutoResetEvent signal = new AutoResetEvent(false);

        public TimeSpan PeriodicSignallingTime { get; set; } = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// Starts the loop; work runs only while canRun() is true.
        /// </summary>
        public void Startup(Func<object, Task> work, object state, Func<bool> canRun)
        {
            var thread = new Thread(() =>
            {
                while (true)
                {
                    this.signal.WaitOne(this.PeriodicSignallingTime);
                    try
                    {
                        if (canRun()) work(state).GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                        // A failed run, such as a server that stopped answering, must not end
                        // the polling: the next period tries again.
                    }
                }
            });
            // A background thread does not keep the program alive after its window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs the work at once instead of waiting for the period to pass.
        /// </summary>
        public void Set()
        {
            this.signal.Set();
        }
    }
}
