/*
 * Splits items among workers, each on its own background thread, which share one reset event for
 * pausing and a stop flag. Each worker calls Process while the event is set and no stop is
 * requested, until Process returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ellemex.Framework.Toolkit
{
    /// <summary>
    /// A worker of a <see cref="MulticoreWorkerSet{T}"/>: its thread calls <see cref="Process"/> until it returns false.
    /// </summary>
    public abstract class MulticoreWorkerBase
    {
        protected MulticoreWorkerBase(object owner)
        {
        }

        protected abstract bool Process();

        protected virtual void OnCompleted()
        {
        }

        internal void Run(ManualResetEvent running, Func<bool> isStopped)
        {
            try
            {
                // WaitOne blocks while the set is suspended and returns true once it is resumed.
                // The stop flag is checked after waking, so Dispose can end a suspended worker.
                while (running.WaitOne() && !isStopped() && Process())
                {
                }
            }
            finally
            {
                // Runs even when Process throws or a stop is requested.
                OnCompleted();
            }
        }
    }

    /// <summary>
    /// Splits items over one worker thread per core, or over one worker when multicore is off.
    /// </summary>
    public sealed class MulticoreWorkerSet<T> : IDisposable
    {
        private readonly Func<IEnumerable<T>, MulticoreWorkerBase> createWorker;
        private readonly ManualResetEvent running = new ManualResetEvent(true);
        private List<MulticoreWorkerBase> workers;
        private List<Thread> threads = new List<Thread>();
        /// <summary>
        /// Volatile so that worker threads see the stop requested by Dispose.
        /// </summary>
        private volatile bool isStopped;

        public MulticoreWorkerSet(object owner, bool isMulticoreSupport, Func<IEnumerable<T>, MulticoreWorkerBase> createWorker)
        {
            IsMulticoreSupport = isMulticoreSupport;
            this.createWorker = createWorker;
        }

        public bool IsMulticoreSupport { get; set; }

        public bool IsRunning
        {
            get { return threads.Any(thread => thread.IsAlive); }
        }

        public IEnumerable<MulticoreWorkerBase> Workers
        {
            get { return workers; }
        }

        /// <summary>
        /// Starts new workers on the items, each on its share.
        /// </summary>
        public void Reset(IEnumerable<T> items)
        {
            var list = items.ToList();
            // At least one worker, and at most one per core or per item: with 4 cores and 10
            // items, count is 4; with no items it is 1.
            int count = IsMulticoreSupport ? Math.Max(1, Math.Min(Environment.ProcessorCount, list.Count)) : 1;
            // Round-robin split: with count 4, worker 0 gets positions 0, 4 and 8, worker 1 gets
            // 1, 5 and 9, worker 2 gets 2 and 6, and worker 3 gets 3 and 7.
            workers = Enumerable.Range(0, count)
                .Select(index => createWorker(list.Where((item, position) => position % count == index).ToList()))
                .ToList();
            // Background threads do not keep the process alive once the foreground threads end.
            threads = workers.Select(worker => new Thread(() => worker.Run(running, () => isStopped)) { IsBackground = true }).ToList();
            threads.ForEach(thread => thread.Start());
        }

        public void Clear()
        {
            workers = null;
            threads = new List<Thread>();
        }

        /// <summary>
        /// Lets the workers pause before their next item.
        /// </summary>
        public void Suspend()
        {
            running.Reset();
        }

        public void Resume()
        {
            running.Set();
        }

        public void Dispose()
        {
            isStopped = true;
            // Set after the stop flag so that any suspended worker wakes, sees the flag and exits.
            // The event is closed only after every thread has been joined.
            running.Set();
            threads.ForEach(thread => thread.Join());
            running.Close();
        }
    }
}
