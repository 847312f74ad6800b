using System;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.FileScannerLib
{
    /// <summary>
    /// Presents a tag processing task
    /// </summary>
    public abstract class TagParserTask : ScanningTask
    {
        #region Private members
        /// <summary>
        /// Performs active step.
        /// </summary>
        protected Action ActiveStep { get; set; }        
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="taskPriority"></param>
        /// <exception cref="ArgumentNullException"><paramref name="taskPriority"/> must not be null.</exception>
        protected TagParserTask(TaskPriority taskPriority)
            : base(taskPriority, Ellemex.MediaLibrary.MediaLibraries.LocalLibrary, null, null)
        {
            // The first step runs the query; each step picks the next one by reassigning
            // ActiveStep, and setting it to null ends the task.
            this.ActiveStep = this.QueryForUnparsedFiles;
            // Every task removes itself from FolderTagExtensions.ActiveTasks when it completes.
            this.Completed += this.TaskCompleted;
        }        

        #endregion

        #region Protected members

        /// <summary>
        /// Processes a chunk of information. Is called internally by the task engine.
        /// </summary>
        /// <returns>True if caller needs more iteration, False otherwise.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "logged, and the task aborted")]
        protected override bool ProcessChunk()
        {
            // A failing step is traced and aborts the task instead of propagating to the task
            // engine.
            try
            {
                if (this.ActiveStep != null)
                {
                    this.ActiveStep();
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                this.Abort();
            }

            // True asks the engine to call again; the step that just ran decides this by leaving
            // ActiveStep set or clearing it.
            return this.ActiveStep != null;
        }

        /// <summary>
        /// Load files which are ready for tag parsing
        /// </summary>
        protected virtual void QueryForUnparsedFiles()
        {

        }

        /// <summary>
        /// Process files group by group
        /// </summary>
        protected virtual void ProcessFilesByGroup()
        {

        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases all resources used by <see cref="TagParserTask"/>.
        /// </summary>
        /// <param name="disposing">Determines if it is explicit disposing of the task.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #endregion

        #region TaskComplete

        /// <summary>
        /// Notifies tasks that the <see cref="FolderTagParserTask" /> is completed by invoking a Task.TaskCompleted event handler.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The <see cref="TaskCompletedEventArgs" /> instance containing the event data.</param>
        public virtual void TaskCompleted(object sender, TaskCompletedEventArgs e)
        {
            if (e == null || e.Task == null)
            {
                return;
            }

            Task task = e.Task;
            // Unsubscribes so the handler runs once per task.
            task.Completed -= this.TaskCompleted;
            // ActiveTasks is shared across tasks, so every access must lock this same instance.
            lock (FolderTagExtensions.ActiveTasks)
            {
                FolderTagExtensions.ActiveTasks.Remove(task);
            }
        }

        #endregion
    }
}
