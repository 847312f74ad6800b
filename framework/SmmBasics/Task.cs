/*
 * Defines background tasks as chunked units of work, along with their priority, id, state and
 * event argument types. RunChunk, Complete and ChangeState are internal hooks for the scheduler.
 * RunChunk starts the task on first use and reports whether more chunks remain.
 */
using System;

namespace Ellemex.Framework.SmmBasics
{
    public enum TaskPriority
    {
        Lowest,
        Lower,
        Low,
        Medium,
        Highest,
    }

    public enum TaskId
    {
        None,
        ScanFileSystem,
        ExtractThumbnails,
    }

    public enum TaskState
    {
        Running,
        Suspended,
    }

    public class TaskCompletedEventArgs : EventArgs
    {
        public TaskCompletedEventArgs(Task task)
        {
            Task = task;
        }

        public Task Task { get; private set; }
    }

    public class TaskStateChangedEventArgs : EventArgs
    {
        public TaskStateChangedEventArgs(TaskState taskState)
        {
            TaskState = taskState;
        }

        public TaskState TaskState { get; private set; }
    }

    /// <summary>
    /// A background task that its <see cref="TaskScheduler"/> runs chunk by chunk until <see cref="ProcessChunk"/> returns false.
    /// </summary>
    public abstract class Task : IDisposable
    {
        protected Task(TaskPriority priority)
        {
            Priority = priority;
        }

        public TaskPriority Priority { get; private set; }

        public TaskScheduler Owner { get; internal set; }

        public bool IsAborted { get; private set; }

        /// <summary>
        /// Set on the first RunChunk so that OnTaskStarted runs once per task.
        /// </summary>
        internal bool IsStarted { get; set; }

        internal bool IsSuspended { get; set; }

        public virtual TaskId TaskId
        {
            get { return TaskId.None; }
        }

        public event EventHandler<TaskCompletedEventArgs> Completed;

        public event EventHandler<TaskStateChangedEventArgs> StateChanged;

        protected abstract bool ProcessChunk();

        public virtual void Abort()
        {
            // Only sets a flag: a chunk that is running is not interrupted, but RunChunk reports
            // no more work once that chunk returns.
            IsAborted = true;
        }

        protected virtual void OnTaskStarted()
        {
        }

        protected virtual void OnTaskCompleted()
        {
        }

        internal bool RunChunk()
        {
            if (!IsStarted)
            {
                IsStarted = true;
                OnTaskStarted();
            }
            // Abort is checked before the chunk, so an aborted task never runs another one. It is
            // checked again afterwards, so an abort made during the chunk ends the task even when
            // ProcessChunk asked for more.
            return !IsAborted && ProcessChunk() && !IsAborted;
        }

        internal void Complete()
        {
            OnTaskCompleted();
            // Copied to a local so that a handler removed by another thread between the null check
            // and the call cannot cause a null reference.
            var completed = Completed;
            if (completed != null)
            {
                completed(this, new TaskCompletedEventArgs(this));
            }
            // Disposes only after OnTaskCompleted and the Completed handlers have run, so they
            // still see an undisposed task.
            Dispose();
        }

        internal void ChangeState(TaskState state)
        {
            // IsSuspended is updated before StateChanged is raised, so handlers read the new
            // state.
            IsSuspended = state == TaskState.Suspended;
            var stateChanged = StateChanged;
            if (stateChanged != null)
            {
                stateChanged(this, new TaskStateChangedEventArgs(state));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
