/*
 * Deletes stored thumbnails of library files and marks the files Unavailable, as a low-priority
 * task that alternates between two steps held in activeSubTask. QueryItems loads up to 1024
 * candidate files. UpdateMediaLibrary then handles them 32 per call, saves after each batch, and
 * switches back to QueryItems once the batch is used up. Processed files drop out of the next
 * query because they are now Unavailable, and failed ones because their keys are in
 * failedFileKeys. The loop ends when a query returns nothing and activeSubTask becomes null.
 */
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Library.Diagnostics;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary.SmmComponents;
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using SmmTask = Ellemex.Framework.SmmBasics.Task;

namespace Ellemex.FileScannerLib
{
    public class ResetThumbnailStateTask : SmmTask
    {
        const int queryChunkSize = 1024;
        const int saveChunkSize = 32;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public ResetThumbnailStateTask(LibraryAdapter libraryAdapter)
            : base(TaskPriority.Lower)
        {
            try
            {
                this.libraryAdapter = libraryAdapter;
                activeSubTask = QueryItems;
            }
            catch (Exception exc)
            {
                MHStackTrace.Instance.Trace(exc);
            }
        }

        #region Common

        private readonly LibraryAdapter libraryAdapter;
        /// <summary>
        /// Holds the step that the next ProcessChunk call runs; it is null once no files remain,
        /// which makes ProcessChunk return false.
        /// </summary>
        private Action activeSubTask;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                // An exception is traced and leaves activeSubTask unchanged, so the same step runs
                // again on the next call.
                if (activeSubTask != null)
                    activeSubTask();
            }
            catch (Exception exc)
            {
                MHStackTrace.Instance.Trace(exc);
            }

            return activeSubTask != null;
        }

        #endregion

        #region QueryItems

        IEnumerator<File> processEnumerator;
        // the files whose thumbnails could not be deleted, which are not asked for again
        readonly List<long> failedFileKeys = new List<long>();
        private void QueryItems()
        {
            var videoMediaString = MediaKind.Video.ToString();
            // Candidates are files with a state above Available or that are not videos, excluding
            // those already Unavailable or listed in failedFileKeys. Folder and Drive are loaded
            // with each file because building the media object id needs them.
            var items = libraryAdapter.Invoke((mediaLibrary) =>
            {
                // The older Files mustbe Query-All, since we cannot make sure there didnt any Thumbnail
                var query = from file in mediaLibrary.Entities.File.Expand(file => file.Folder.Drive)
                            where (file.ThumbnailState > ThumbnailState.Available || file.MediaType != videoMediaString) && file.ThumbnailState != ThumbnailState.Unavailable && !failedFileKeys.Contains(file.PKFile)
                            select new { file, file.Folder, file.Folder.Drive };

                return query.Take(queryChunkSize).ToList();
            }, DispatcherPriority.Normal);

            if (items.Count == 0)
            {
                activeSubTask = null;
                return;
            }

            if (processEnumerator != null)
                processEnumerator.Dispose();

            processEnumerator = items.Select(item => item.file).GetEnumerator();
            activeSubTask = UpdateMediaLibrary;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateMediaLibrary()
        {
            // With 1024 items, 32 calls of 32 process the batch, and the 33rd call finds the chunk
            // empty and returns to QueryItems.
            var chunk = processEnumerator.Take(saveChunkSize);
            if (!chunk.Any())
            {
                activeSubTask = QueryItems;
                return;
            }

            libraryAdapter.Invoke((mediaLibrary) =>
                {
                    foreach (File entity in chunk)
                    {
                        try
                        {
                            var mediaObjectId = File.GetMediaObjectId(entity, entity.Folder.MediaObjectFolderId, LibraryAdapter.IsNamePlainInDatabase(libraryAdapter.SupportedFeatures));
                            GlobalStreamThumbnailProvider.Delete(mediaObjectId);
                            entity.ThumbnailState = ThumbnailState.Unavailable;
                        }
                        catch (Exception exc)
                        {
                            MHStackTrace.Instance.Trace(exc);
                            // Recording the key keeps this file out of later queries, which would
                            // otherwise return it again, since its state stays unchanged.
                            failedFileKeys.Add(entity.PKFile);
                        }
                    }

                    // One save per batch of up to 32 stores the Unavailable states, which is what
                    // removes those files from the next query.
                    mediaLibrary.Save(true);
                }, DispatcherPriority.Normal);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && processEnumerator != null)
            {
                processEnumerator.Dispose();
                processEnumerator = null;
            }
        }

        #endregion

        public override string ToString()
        {
            // Shows the current step's method name, or ? once the task has finished.
            return "ResetThumbnailStateTask" + String.Format(CultureInfo.CurrentCulture, " [{0}]", activeSubTask != null ? activeSubTask.Method.Name : "?");
        }
    }
}
