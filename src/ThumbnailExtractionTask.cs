/*
 * Runs as a lowest-priority scanning task that finds files whose thumbnail state calls for
 * extraction, processes them in chunks through a multicore worker set and writes the resulting
 * states back to the media library. ProcessChunk drives a small state machine held in
 * activeSubTask: QueryFiles loads the candidates once and hands the next chunk to the workers, and
 * ExtractThumbnails polls the workers until they finish or report an IO failure, saves, and
 * returns to QueryFiles. Photos and music go before videos, and video chunks run without
 * multicore. Task state changes suspend or resume the workers, and static events and counters
 * report activity and progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using SmmComponents = Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.FileScannerLib
{
    public class ThumbnailExtractionTask : ScanningTask
    {
        /// <summary>
        /// Overwritten by scanSize in the constructor and adjusted again for WPD drives in
        /// QueryFiles.
        /// </summary>
        int chunkSize = 64;
        /// <summary>
        /// The step ProcessChunk runs next; null means the task has no work left.
        /// </summary>
        Action activeSubTask;
        /// <summary>
        /// Lets only the first WPD chunk be capped at nine items.
        /// </summary>
        bool wpdFirstTimeGetThumbnail = true;
        /// <summary>
        /// Collects the items the workers finished until UpdateMediaLibrary saves them; a new list
        /// replaces it after each save.
        /// </summary>
        List<ExtractionInfo> itemsProcessed;
        bool wpdDevice;
        MulticoreWorkerSet<ExtractionInfo> multicoreWorkerSet;
        /// <summary>
        /// Concatenation of lists materialized inside LibraryAdapter.Invoke, so enumerating it
        /// again walks those lists instead of querying the database.
        /// </summary>
        IEnumerable<ExtractionInfo> allFiles;
        IEnumerable<ExtractionInfo> allVideos;
        /// <summary>
        /// Lazy filters over allFiles, split by MediaKind.Video.
        /// </summary>
        IEnumerable<ExtractionInfo> allPhotosAndMusic;
        /// <summary>
        /// Items of the current kind not yet handed to workers; null once a chunk comes back
        /// shorter than chunkSize.
        /// </summary>
        List<ExtractionInfo> nextItems;
        readonly Stopwatch thumbnailWatcher = new Stopwatch();
        bool isMulticoreSupport;
        bool isVideo;
        /// <summary>
        /// Raised by workers for each finished item whose URI is not a file URI, after
        /// ProcessedCount is incremented.
        /// </summary>
        public static event EventHandler<EventArgs> ThumbnailExtractionProgressChanged;

        /// <summary>
        /// Selects files in one thumbnail state, on the given drive or on every drive when driveId
        /// is null. IsNamePlain comes from the caller rather than the row, because it is a property
        /// of the database.
        /// </summary>
        internal static readonly Func<Entities, long?, ThumbnailState, bool, IQueryable<ExtractionInfo>> ScanThumbnailQuery =
            (entities, driveId, thumbnailState, isNamePlain) =>
                from file in entities.File
                where file.ThumbnailState == thumbnailState && (driveId == null || file.Folder.FKDrive == driveId)
                select new ExtractionInfo
                {
                    File = file,
                    DriveName = file.Folder.Drive.DriveName,
                    FolderName = file.Folder.FolderName,
                    FileName = file.FileName,
                    Extension = file.Extension,
                    Guid = file.Guid,
                    MediaItemFolderId = file.Folder.MediaObjectFolderId,
                    IsNamePlain = isNamePlain,
                    ModificationTime = file.FileModificationTime,
                    ThumbnailState = file.ThumbnailState,
                };

        /// <summary>
        /// Without a drive the query covers files on every drive.
        /// </summary>
        public ThumbnailExtractionTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, int scanSize, bool isMulticoreSupport)
            : this(libraryAdapter, fileSystem, null, scanSize, isMulticoreSupport)
        {
        }

        public ThumbnailExtractionTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, int scanSize, bool isMulticoreSupport)
            : base(TaskPriority.Lowest, libraryAdapter, fileSystem, drive)
        {
            activeSubTask = QueryFiles;
            chunkSize = scanSize;
            this.isMulticoreSupport = isMulticoreSupport;
            itemsProcessed = new List<ExtractionInfo>(chunkSize);
            // Each worker gets the file system so it can tell a drive that is gone from an
            // extraction failure.
            multicoreWorkerSet = new MulticoreWorkerSet<ExtractionInfo>(null, isMulticoreSupport, items => new ThumbnailExtractionWorker(items) { FileSystem = fileSystem });
            // Removed again in Dispose.
            StateChanged += self_StateChanged;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                // The step may set activeSubTask to null or to the other step; the check below
                // sees that change.
                if (activeSubTask != null)
                {
                    activeSubTask();
                }
                if (activeSubTask == null)
                {
                    // Reached once per run, when the last step finishes, to log the total time
                    // spent extracting.
                    thumbnailWatcher.Stop();
                    Trace.TraceInformation("Extracting thumbnail Drive {0}: {1}ms.", Drive != null ? Drive.DriveName : "<null>", thumbnailWatcher.ElapsedMilliseconds);
                }
            }
            catch (Exception exception)
            {
                // An exception leaves activeSubTask as it was, so the same step runs again on the
                // next call.
                MHStackTrace.Instance.Trace(exception);
            }
            return activeSubTask != null;
        }

        public override TaskId TaskId
        {
            get
            {
                return TaskId.ExtractThumbnails;
            }
        }

        public static long TotalCount { get; set; }

        public static long ProcessedCount { get; set; }

        /// <summary>
        /// On the first call loads every candidate; on each call cuts the next chunk, starts the
        /// workers on it and switches to ExtractThumbnails, or ends the task when no chunk is left.
        /// </summary>
        void QueryFiles()
        {
            if (allFiles == null)
            {
                allFiles = LibraryAdapter.Invoke(
                    mediaLibrary =>
                    {
                        // A null drive id widens the query to all drives.
                        var driveId = Drive != null ? Drive.PKDrive : new long?();

                        var allFileTemp =
                            (
                            from file in ScanThumbnailQuery(
                                    mediaLibrary.Entities, driveId, ThumbnailState.NoThumbnail, LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                            select file)
                            .Concat(from file in ScanThumbnailQuery(
                                            mediaLibrary.Entities, driveId, ThumbnailState.NoFileExtension, LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                                    select file)
                            .Concat(from file in ScanThumbnailQuery(
                                            mediaLibrary.Entities, driveId, ThumbnailState.FailedToCreateThumbnail, LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                                    select file);

                        // States queued on every drive: NoThumbnail, NoFileExtension,
                        // FailedToCreateThumbnail and GracenoteCoverArtMissing.
                        allFileTemp = allFileTemp.Concat(
                            from file in
                                ScanThumbnailQuery(
                                    mediaLibrary.Entities, driveId, ThumbnailState.GracenoteCoverArtMissing,
                                    LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                            select file);

                        // Only drives that are not local also retry files in Unknown and
                        // GmdsUnavailable state.
                        if (Drive != null && !Drive.IsLocalDrive)
                        {
                            allFileTemp = allFileTemp.Concat(
                            from file in ScanThumbnailQuery(mediaLibrary.Entities, driveId, ThumbnailState.Unknown, LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                            select file);
                            allFileTemp = allFileTemp.Concat(
                            from file in ScanThumbnailQuery(mediaLibrary.Entities, driveId, ThumbnailState.GmdsUnavailable, LibraryAdapter.IsNamePlainInDatabase(mediaLibrary.SupportedFeatures)).ToList()
                            select file);
                        }

                        return allFileTemp;
                    },
                    DispatcherPriority.Background);

                if (Drive != null && !Drive.IsLocalDrive)
                {
                    // Progress totals are reset only for non-local drives; TotalCount counts every
                    // candidate, videos included.
                    TotalCount = allFiles.Count();
                    ProcessedCount = 0;
                }

                allPhotosAndMusic = allFiles.Where(item => item.File.MediaKind != MediaKind.Video);
                allVideos = allFiles.Where(item => item.File.MediaKind == MediaKind.Video);
                // Photos and music are queued first; videos are queued later from allVideos. With
                // no candidates at all, nextItems becomes an empty list.
                if (!allPhotosAndMusic.IsNullOrEmpty())
                {
                    nextItems = allPhotosAndMusic.ToList();
                    isVideo = false;
                }
                else
                {
                    nextItems = allVideos.ToList();
                    isVideo = true;
                }
            }

            ExtractionInfo first = allFiles.FirstOrDefault();
            // A drive name starting with "wpd" in any case marks the run as a WPD device; the flag
            // is only ever set, never cleared.
            if (first != null && first.DriveName.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
            {
                wpdDevice = true;
            }

            List<ExtractionInfo> extractionInfoChunk = null;
            if (nextItems != null)
            {
                if (wpdDevice)
                {
                    if (wpdFirstTimeGetThumbnail)
                    {
                        // Example: with scanSize 100, the first chunk takes 9 items and every
                        // later chunk 64, since Math.Max(9, 64) is 64; with scanSize 200, later
                        // chunks stay at 9 only for the first and then become 64 as well.
                        chunkSize = Math.Min(9, chunkSize);
                        wpdFirstTimeGetThumbnail = false;
                    }
                    else
                    {
                        chunkSize = Math.Max(chunkSize, 64);
                    }
                }
                extractionInfoChunk = nextItems.Take(chunkSize).ToList();
                // A full chunk keeps the rest; a short one means the current kind is exhausted.
                // Example: 128 items with chunkSize 64 give two full chunks, then an empty chunk
                // that sets nextItems to null.
                nextItems = (extractionInfoChunk.Count == chunkSize) ? nextItems.Skip(chunkSize).ToList() : null;
                if (!extractionInfoChunk.IsNullOrEmpty() && extractionInfoChunk.FirstOrDefault().File.MediaKind == MediaKind.Video)
                {
                    // Once a chunk starts with a video, isVideo stays true, so the videos are
                    // loaded into nextItems at most once below.
                    isVideo = true;
                }
                // After photos and music run out, the videos become the next items; with no videos
                // nextItems stays empty or null and the task ends after this chunk.
                if (nextItems.IsNullOrEmpty() && !isVideo && !allVideos.IsNullOrEmpty())
                {
                    nextItems = allVideos.ToList();
                }
            }

            if (extractionInfoChunk != null)
            {
                var thumbnailExtractionWorkerSet = multicoreWorkerSet;
                if (thumbnailExtractionWorkerSet != null)
                {
                    thumbnailWatcher.Start();
                    // Video chunks are processed without multicore; other chunks use the setting
                    // given to the constructor.
                    if (isVideo)
                    {
                        thumbnailExtractionWorkerSet.IsMulticoreSupport = false;
                    }
                    else
                    {
                        thumbnailExtractionWorkerSet.IsMulticoreSupport = isMulticoreSupport;
                    }
                    // Hands the chunk, possibly empty, to the worker set.
                    thumbnailExtractionWorkerSet.Reset(extractionInfoChunk);
                    activeSubTask = ExtractThumbnails;
                }
                else
                {
                    activeSubTask = null;
                }
            }
            else
            {
                activeSubTask = null;
            }
        }

        /// <summary>
        /// Called repeatedly while the workers run; when they finish or any of them hits an IO
        /// failure, it gathers their results, saves them and chooses the next step.
        /// </summary>
        void ExtractThumbnails()
        {
            var thumbnailExtractionWorkerSet = multicoreWorkerSet;
            // Dispose sets the worker set to null, so the task simply ends here.
            if (thumbnailExtractionWorkerSet == null)
            {
                activeSubTask = null;
                return;
            }
            var thumbnailExtractionWorkers = thumbnailExtractionWorkerSet.Workers;
            if (thumbnailExtractionWorkers == null)
            {
                activeSubTask = null;
                return;
            }
            var isFinish = !thumbnailExtractionWorkerSet.IsRunning;
            var hasIOException = thumbnailExtractionWorkers.OfType<ThumbnailExtractionWorker>().Any(item => item.HasIOExceptionOccur);
            if (isFinish || hasIOException)
            {
                thumbnailWatcher.Stop();
                foreach (
                    var thumbnailExtractionWorker in thumbnailExtractionWorkers.OfType<ThumbnailExtractionWorker>()
                    )
                {
                    itemsProcessed.AddRange(thumbnailExtractionWorker.ItemsProcessed);
                }
                thumbnailExtractionWorkerSet.Clear();
                // Any finished items are saved and the next chunk is queried.
                if (itemsProcessed.Count > 0)
                {
                    UpdateMediaLibrary();
                    activeSubTask = QueryFiles;
                }
                else if (hasIOException || !nextItems.IsNullOrEmpty())
                {
                    itemsProcessed = new List<ExtractionInfo>(chunkSize);
                    activeSubTask = QueryFiles;
                }
                else
                {
                    activeSubTask = null;
                }
                return;
            }
            // Keeps the polling loop from spinning while the workers run.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Copies each processed item's new state onto its file entity and saves the library, then
        /// starts a fresh list for the next chunk.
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
                                // Only changed states are written.
                                if (item.File.ThumbnailState != item.ThumbnailState)
                                {
                                    item.File.ThumbnailState = item.ThumbnailState;
                                }
                            });
                    mediaLibrary.Save(false);
                },
                DispatcherPriority.Normal);

            itemsProcessed = new List<ExtractionInfo>(chunkSize);
        }

        /// <summary>
        /// Detaches from StateChanged and disposes the worker set after base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                thumbnailWatcher.Stop();
                StateChanged -= self_StateChanged;

                var thumbnailExtractionWorkerSet = multicoreWorkerSet;
                // Cleared before disposing, so QueryFiles and ExtractThumbnails end the task if
                // they run afterwards.
                multicoreWorkerSet = null;
                if (thumbnailExtractionWorkerSet != null)
                {
                    thumbnailExtractionWorkerSet.Dispose();
                }
            }
        }

        /// <summary>
        /// Works through one chunk, one item per Process call, and records each item it updated.
        /// </summary>
        class ThumbnailExtractionWorker : MulticoreWorkerBase
        {
            IEnumerator<ExtractionInfo> itemEnumerator;
            List<ExtractionInfo> itemsProcessed;

            public ThumbnailExtractionWorker(IEnumerable<ExtractionInfo> items)
                : base(null)
            {
                itemEnumerator = items.GetEnumerator();
                itemsProcessed = new List<ExtractionInfo>();
            }

            public IFileSystem FileSystem { get; set; }

            public IEnumerable<ExtractionInfo> ItemsProcessed
            {
                get
                {
                    return itemsProcessed;
                }
            }

            public bool HasIOExceptionOccur { get; private set; }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
            protected override bool Process()
            {
                // Returning false ends this worker once the chunk is used up.
                if (!itemEnumerator.MoveNext())
                {
                    return false;
                }

                var extractionInfo = itemEnumerator.Current;
                // Items without a media object id are neither updated nor recorded, but still
                // count towards progress below.
                if (extractionInfo.MediaObjectId != null)
                {
                    try
                    {
                        // UpdateThumbnail returns the new state, which is stored on the info and
                        // saved later by the task.
                        extractionInfo.ThumbnailState = extractionInfo.File.UpdateThumbnail(extractionInfo.MediaObjectId, extractionInfo.Uri.GetThumbnailExtractionMode());

                        // A music file still in Unknown state counts as having cover art when the
                        // metadata provider already holds a GracenoteCover property;
                        // GmdsUpdate.Never asks only for metadata that is already present.
                        if (extractionInfo.File.MediaKind == MediaKind.Music && extractionInfo.ThumbnailState == ThumbnailState.Unknown)
                        {
                            IList<IPropertyKey> propertyKeys = new List<IPropertyKey>();
                            propertyKeys.Add(PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));
                            var mediaPath = new MediaPath(extractionInfo.Uri, false);

                            IObjectMetadata metadata = SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, propertyKeys, extractionInfo.File.FileModificationTime.ToUniversalTime(), GmdsUpdate.Never);

                            if (metadata != null && metadata.GeneralMetadata != null && metadata.GeneralMetadata.HasProperty(propertyKeys[0]))
                            {
                                extractionInfo.ThumbnailState = ThumbnailState.GracenoteCoverArtAvailable;
                            }
                        }

                        itemsProcessed.Add(extractionInfo);
                    }
                    catch (UriFormatException exception)
                    {
                        MHStackTrace.Instance.Trace(exception);
                    }
                    catch (Exception exception)
                    {
                        MHStackTrace.Instance.Trace(exception);
                        MediaLibraries.ProcessSmmException(exception);
                        // An SMM or IO failure on a ready drive is reported through Trace.Fail and
                        // the worker continues; on a drive that is not ready the worker sets
                        // HasIOExceptionOccur and stops, which makes the task stop every worker.
                        if (exception is SmmException || exception.IsIORelatedException())
                        {
                            if (FileSystem.IsDriveReady(extractionInfo.Uri))
                            {
                                Trace.Fail("ExtractThumbnails, failed to UpdateThumbnail:" + exception);
                            }
                            else
                            {
                                HasIOExceptionOccur = true;
                                if (extractionInfo.Uri != null && extractionInfo.Uri.IsFile == false && ThumbnailExtractionProgressChanged != null)
                                {
                                    ProcessedCount = ProcessedCount + 1;
                                    ThumbnailExtractionProgressChanged(this, new EventArgs());
                                }
                                return false;
                            }
                        }
                    }
                }

                // Progress is reported only for items whose URI is not a file URI, and only while
                // someone listens.
                if (extractionInfo.Uri != null && extractionInfo.Uri.IsFile == false && ThumbnailExtractionProgressChanged != null)
                {
                    ProcessedCount = ProcessedCount + 1;
                    ThumbnailExtractionProgressChanged(this, new EventArgs());
                }

                return true;
            }

            /// <summary>
            /// Disposes the item enumerator once the worker completes.
            /// </summary>
            protected override void OnCompleted()
            {
                base.OnCompleted();

                if (itemEnumerator != null)
                {
                    itemEnumerator.Dispose();
                    itemEnumerator = null;
                }
            }
        }
        public static event EventHandler ThumbnailTaskActivated;

        /// <summary>
        /// Raises ThumbnailTaskActivated when the task starts.
        /// </summary>
        protected override void OnTaskStarted()
        {
            base.OnTaskStarted();
            EventHandler thumbnailTaskActivated = ThumbnailTaskActivated;
            if (thumbnailTaskActivated != null)
            {
                thumbnailTaskActivated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps the stopwatch and the worker set in step with the task state, and raises the
        /// matching static event.
        /// </summary>
        void self_StateChanged(object sender, TaskStateChangedEventArgs e)
        {
            var thumbnailExtractionWorkerSet = multicoreWorkerSet;
            if (e.TaskState == TaskState.Running)
            {
                // The workers are only resumed or suspended while a chunk is being extracted.
                if (activeSubTask == ExtractThumbnails)
                {
                    thumbnailWatcher.Start();
                    if (thumbnailExtractionWorkerSet != null)
                    {
                        thumbnailExtractionWorkerSet.Resume();
                    }
                }
                EventHandler thumbnailTaskActivated = ThumbnailTaskActivated;
                if (thumbnailTaskActivated != null)
                {
                    thumbnailTaskActivated(this, EventArgs.Empty);

                }
                return;
            }

            if (e.TaskState == TaskState.Suspended)
            {
                if (activeSubTask == ExtractThumbnails)
                {
                    thumbnailWatcher.Stop();
                    if (thumbnailExtractionWorkerSet != null)
                    {
                        thumbnailExtractionWorkerSet.Suspend();
                    }
                }
                EventHandler thumbnailTaskDeactivated = ThumbnailTaskDeactivated;
                if (thumbnailTaskDeactivated != null)
                {
                    thumbnailTaskDeactivated(this, EventArgs.Empty);
                }
            }
        }

        public static event EventHandler ThumbnailTaskDeactivated;

        /// <summary>
        /// Raises ThumbnailTaskDeactivated when the task completes.
        /// </summary>
        protected override void OnTaskCompleted()
        {
            base.OnTaskCompleted();
            EventHandler thumbnailTaskDeactivated = ThumbnailTaskDeactivated;
            if (thumbnailTaskDeactivated != null)
            {
                thumbnailTaskDeactivated(this, EventArgs.Empty);
            }
        }
    }
}
