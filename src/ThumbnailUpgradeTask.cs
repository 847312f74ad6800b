/*
 * Moves thumbnails for files in BestMatchTooSmall, FileContained, GracenoteCoverArtAvailable and
 * ScannedInternet state from the library's own thumbnail location to the paths the global
 * thumbnail provider gives, then records a new state for each file. ProcessChunk alternates
 * QueryFiles, which takes up to 1024 matching rows, and UpgradeThumbnails, which handles one item
 * per call and saves when the batch is used up. Every processed item is saved as NoThumbnail or
 * AvailableLocalFile, neither of which the query selects, so each requery returns rows not yet
 * handled, and the task ends when a batch comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.Oops;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using SmmComponents = Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.FileScannerLib
{
    public class ThumbnailUpgradeTask : ScanningTask
    {
        const int chunkSize = 1024;
        Action activeSubTask;
        IEnumerator<ExtractionInfo> itemEnumerator;
        List<ExtractionInfo> itemsProcessed;

        readonly IGlobalThumbnailProvider thumbnailProvider;
        readonly QueryAdapter0<Entities, IQueryable<ExtractionInfo>> scanThumbnailQuery;

        public ThumbnailUpgradeTask(LibraryAdapter libraryAdapter)
            : base(TaskPriority.Lowest, libraryAdapter, null, null)
        {
            bool isNamePlain = LibraryAdapter.IsNamePlainInDatabase(libraryAdapter.SupportedFeatures);
            thumbnailProvider = Framework.MediaLibrary.MediaLibrary.GlobalThumbnailProvider;
            // Runs the shared extraction query once for each state, across every drive, and joins
            // the results in the order of the array.
            scanThumbnailQuery = new QueryAdapter0<Entities, IQueryable<ExtractionInfo>>(entities =>
                new[] { ThumbnailState.BestMatchTooSmall, ThumbnailState.FileContained, ThumbnailState.GracenoteCoverArtAvailable, ThumbnailState.ScannedInternet }
                    .SelectMany(state => ThumbnailExtractionTask.ScanThumbnailQuery(entities, null, state, isNamePlain)).AsQueryable());
            itemsProcessed = new List<ExtractionInfo>(chunkSize);
            activeSubTask = QueryFiles;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                if (activeSubTask != null)
                {
                    activeSubTask();
                }
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
                // Unlike the extraction task, any exception ends this task.
                activeSubTask = null;
            }
            return activeSubTask != null;
        }

        void QueryFiles()
        {
            // The previous batch's enumerator is used up by now and is released before the next
            // query.
            if (itemEnumerator != null)
            {
                itemEnumerator.Dispose();
                itemEnumerator = null;
            }

            var itemList = LibraryAdapter.Invoke(
                mediaLibrary =>
                scanThumbnailQuery.Invoke(mediaLibrary.Entities).Take(chunkSize).ToList(), DispatcherPriority.Normal);
            if (itemList != null)
            {
                itemEnumerator = itemList.GetEnumerator();
                activeSubTask = UpgradeThumbnails;
            }
            else
            {
                activeSubTask = null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void UpgradeThumbnails()
        {
            // End of the batch: saving and querying again only after some items were processed, so
            // an empty query ends the task.
            if (!itemEnumerator.MoveNext())
            {
                if (itemsProcessed.Count > 0)
                {
                    UpdateMediaLibrary();
                    activeSubTask = QueryFiles;
                }
                else
                {
                    activeSubTask = null;
                }
                return;
            }

            var item = itemEnumerator.Current;
            // Added before any work, so every item is saved with some state even when it fails,
            // which removes it from the next query.
            itemsProcessed.Add(item);

            item.ThumbnailState = ThumbnailState.NoThumbnail;

            try
            {
                // Without a media object id the item is saved as NoThumbnail.
                if (item.MediaObjectId == null)
                {
                    return;
                }

                // States other than BestMatchTooSmall are marked AvailableLocalFile without moving
                // any file.
                if (item.File.ThumbnailState != ThumbnailState.BestMatchTooSmall)
                {
                    item.ThumbnailState = ThumbnailState.AvailableLocalFile;
                    return;
                }

                string mediaLibraryLargeThumbnailPath;
                // The small thumbnail is tried only when the large one moved; if the small one
                // fails, it is generated from the moved large file out of process. If the large
                // move fails, the item stays NoThumbnail.
                var success = MoveThumbnail(item, ThumbnailSize.Large, out mediaLibraryLargeThumbnailPath);
                if (success)
                {
                    string mediaLibrarySmallThumbnailPath;
                    var successSmall = MoveThumbnail(item, ThumbnailSize.Small, out mediaLibrarySmallThumbnailPath);
                    if (!successSmall)
                    {
                        OutOfProcess.Default.Invoke<string, string>(ScaleDownThumbnail, mediaLibraryLargeThumbnailPath, mediaLibrarySmallThumbnailPath);
                    }
                    thumbnailProvider.ThumbnailsUpdatedFromOutside(item.MediaObjectId, item.File.FileModificationTime);
                    item.ThumbnailState = ThumbnailState.AvailableLocalFile;
                }
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }
        }

        /// <summary>
        /// Writes the small thumbnail file, replacing any existing one, from the large image.
        /// </summary>
        static void ScaleDownThumbnail(string largeThumbnailPath, string smallThumbnailPath)
        {
            using (var imageManager = new ImageManager(largeThumbnailPath))
            {
                using (var thumbFile = System.IO.File.Open(smallThumbnailPath, FileMode.Create, FileAccess.Write))
                {
                    imageManager.CreateThumbnail(160, thumbFile);
                }
            }
        }

        /// <summary>
        /// Asks the provider for the target path of one size and moves the library's file for the
        /// item's Guid there; with no provider path it returns false and a null path.
        /// </summary>
        bool MoveThumbnail(ExtractionInfo item, ThumbnailSize thumbnailSize, out string smmThumbnailPath)
        {
            var smmThumbnailPathTemp = thumbnailProvider.GetThumbnailPaths(item.MediaObjectId, new[] { thumbnailSize }).FirstOrDefault();
            if (smmThumbnailPathTemp != null)
            {
                smmThumbnailPath = smmThumbnailPathTemp.FindUri().LocalPath;
                return MoveThumbnailFile(LibraryAdapter.GetThumbnailPath(item.Guid, thumbnailSize), smmThumbnailPath);
            }
            smmThumbnailPath = null;
            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        static bool MoveThumbnailFile(string mediaLibraryThumbnailPath, string smmThumbnailPath)
        {
            // An existing target counts as success and the source file is left in place.
            if (System.IO.File.Exists(smmThumbnailPath))
            {
                return true;
            }

            if (System.IO.File.Exists(mediaLibraryThumbnailPath))
            {
                // The target folder is created before the move; a missing source returns false,
                // and a failed move is traced and returns false.
                Directory.CreateDirectory(Path.GetDirectoryName(smmThumbnailPath));
                try
                {
                    System.IO.File.Move(mediaLibraryThumbnailPath, smmThumbnailPath);
                    return true;
                }
                catch (Exception exception)
                {
                    MHStackTrace.Instance.Trace(exception);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes every processed item's state onto its file entity, changed or not, saves, and
        /// starts a fresh list.
        /// </summary>
        void UpdateMediaLibrary()
        {
            SmmComponents.GlobalThumbnailProvider.ForceGmdsUpdate();

            LibraryAdapter.Invoke(
                mediaLibrary =>
                {
                    itemsProcessed.ForEach(
                        item =>
                        {
                            item.File.ThumbnailState = item.ThumbnailState;
                        });
                    mediaLibrary.Save(true);
    }, DispatcherPriority.Normal);

            itemsProcessed = new List<ExtractionInfo>(chunkSize);
        }

        /// <summary>
        /// The enumerator is released whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (itemEnumerator != null)
            {
                itemEnumerator.Dispose();
                itemEnumerator = null;
            }
        }
    }
}
