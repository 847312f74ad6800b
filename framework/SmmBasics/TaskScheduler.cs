/*
 * Keeps a list of tasks that Add fills and one background thread drains. Before each chunk the
 * thread picks the task of highest priority again, so a task added between chunks can take over,
 * and the one it displaced is suspended until it is picked again. The list and the thread field
 * are guarded by sync, whose pulses wake both the worker and WaitUntilIdle callers. Only the
 * worker thread reads or writes current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.SmmBasics
{
    /// <summary>
    /// Runs its tasks one at a time on its own thread, chunk by chunk, always the one of highest priority first.
    /// </summary>
    public class TaskScheduler
    {
        private readonly List<Task> tasks = new List<Task>();
        private readonly object sync = new object();
        private Task current;
        private Thread thread;

        public void Add(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            lock (sync)
            {
                task.Owner = this;
                tasks.Add(task);
                // The worker starts on the first Add and never ends; as a background thread it
                // does not keep the process alive.
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "TaskScheduler" };
                    thread.Start();
                }
                // Wakes the worker if it waits on an empty list, and also any WaitUntilIdle
                // callers, which just check again and go on waiting.
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Waits until no task is left; false when the timeout passed first.
        /// </summary>
        public bool WaitUntilIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (sync)
            {
                // This is a loop because pulses also come from Add. The time left is taken again
                // each round, so a zero timeout returns false at once while tasks remain, and true
                // when there are none.
                while (tasks.Count > 0)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(sync, left);
                }
            }
            return true;
        }

        private void Run()
        {
            while (true)
            {
                Task task;
                lock (sync)
                {
                    while (tasks.Count == 0)
                    {
                        Monitor.Wait(sync);
                    }
                    // the first task of the highest priority, so that equal ones run in the order they came
                    task = tasks.OrderByDescending(item => item.Priority).First();
                }

                // For example, while A of priority 1 runs, B of priority 5 is added. The next
                // round picks B and suspends A; once B is removed, A is picked, found suspended
                // and set running again.
                if (current != null && current != task)
                {
                    current.ChangeState(TaskState.Suspended);
                }
                if (task.IsSuspended)
                {
                    task.ChangeState(TaskState.Running);
                }
                current = task;

                bool more;
                try
                {
                    // When RunChunk returns true, the task stays in the list to be picked again. A
                    // throw counts as done, so a failing task cannot stall the worker.
                    more = task.RunChunk();
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                    more = false;
                }

                if (!more)
                {
                    try
                    {
                        task.Complete();
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                    lock (sync)
                    {
                        tasks.Remove(task);
                        current = null;
                        Monitor.PulseAll(sync);
                    }
                }
            }
        }
    }
}
