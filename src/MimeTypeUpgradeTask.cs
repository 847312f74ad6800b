/*
 * Fills in missing MIME types for library files as a low-priority scanning task that alternates
 * between two steps. On its first call QueryFiles loads all files with a null or empty MimeType,
 * and each call hands out the next batch of chunkSize files. ProcessFiles reads the MIME type
 * metadata for the current batch, writes it into each file, saves, and switches back to
 * QueryFiles. ProcessChunk runs the current step and reports whether another step remains.
 */
namespace Ellemex.FileScannerLib {
    using System;
    using System.Collections.Generic;
    using global::Ellemex.Framework.MediaLibrary;
    using global::Ellemex.Framework.SmmContracts;
    using global::Ellemex.Framework.SmmContracts.MediaLibrary;
    using global::Ellemex.Framework.SmmBasics;
    using Helper = Ellemex.Framework.MediaLibrary.Helper;
    using global::Ellemex.MediaLibrary;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Threading;
    using System.Linq;
using Ellemex.Library.Extensions;

    public class MimeTypeUpgradeTask : ScanningTask {
        /// <summary>
        /// Becomes null when an empty batch is reached, which ends the task.
        /// </summary>
        private Action activeSubTask;
        private IEnumerator<File> itemEnumerator;
        private List<File> nextItems;
        private List<File> allFilesToProcess;
        private int chunkSize = 128;
        private List<File> filesToProcess;

        public MimeTypeUpgradeTask(LibraryAdapter libraryAdapter)
            : base(TaskPriority.Lowest, libraryAdapter, null, null) {
            if(libraryAdapter == null) throw new ArgumentNullException("libraryAdapter");
            // Work always starts with the query step.
            activeSubTask = QueryFiles;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override Boolean ProcessChunk() {
            try {
                if(activeSubTask != null) {
                    activeSubTask();
                }
            } catch(Exception ex) {
                Helper.MHStackTrace.Instance.Trace(ex);
            }
            return activeSubTask != null;
        }

        private void QueryFiles() {
            // будем запрашивать файлы по сегментам
            LibraryAdapter.Invoke(
                delegate(MediaLibrary mediaLibrary) {
                    if (allFilesToProcess == null) {                        
                        // Loaded once. The full File table is read and filtered in memory, keeping
                        // files whose MimeType is null or empty, sorted by PKFile so that batches
                        // follow key order.
                        allFilesToProcess = mediaLibrary.Entities.File.ToList().Where(file => String.IsNullOrEmpty(file.MimeType))
                            .OrderBy(file => file.PKFile).ToList();

                        nextItems = allFilesToProcess.ToList();
                    }
                }, DispatcherPriority.Normal);

            if (nextItems != null) {
                filesToProcess = nextItems.Take(chunkSize).ToList();
                // A full slice keeps the rest for later; for example, 130 candidates leave 2 after
                // the first call. A slice shorter than chunkSize is the last one, so nextItems
                // becomes null and the next QueryFiles call ends the task.
                nextItems = filesToProcess.Count == chunkSize ? nextItems.Skip(chunkSize).ToList() : null;
            } else {
                filesToProcess = null;
            }
            
            if (filesToProcess.IsNullOrEmpty())
            {
                activeSubTask = null;
                return;
            }
            if (!filesToProcess.Any()) {
                activeSubTask = null;
                return;
            }
            if(itemEnumerator != null) {
                itemEnumerator.Dispose();
            }
            itemEnumerator = filesToProcess.GetEnumerator();
            activeSubTask = ProcessFiles;
        }

        protected virtual void ProcessFiles() {
            var files = itemEnumerator.Take(chunkSize);

            LibraryAdapter.Invoke(
                delegate(MediaLibrary mediaLibrary) {
                    foreach(var file in files) {
                        var metaData = GetMetaData(file);
                        if(metaData != null) {
                            var mimeType = metaData.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType));
                            // Files whose metadata has no MIME type are left unchanged, and
                            // because the candidate list is built once they are not retried during
                            // this run.
                            if(mimeType != null) {
                                file.MimeType = (String)mimeType;
                            }
                        }
                    }
                    mediaLibrary.Save(true);
                }, DispatcherPriority.Normal);

            activeSubTask = QueryFiles;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static IObjectMetadata GetMetaData(File file) {
            IObjectMetadata metaData = null;
            try {
                var mediaPath = new MediaPath(file.Uri);
                var keysForQuery = new[] { PropertyKeyFactory.Create(PredefinedPropertyKey.MimeType) };
                // Only the MimeType key is requested; failures are traced and yield null, which
                // leaves the file unchanged.
                metaData = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, keysForQuery, file.FileModificationTime, Framework.SmmContracts.GmdsUpdate.CreateOnDemand);
            } catch(Exception ex) {
                Helper.MHStackTrace.Instance.Trace(ex);
            }
            return metaData;
        }

        protected override void Dispose(Boolean disposing) {
            base.Dispose(disposing);
            if(itemEnumerator != null) {
                itemEnumerator.Dispose();
                itemEnumerator = null;
            }
        }
    }
}
