/*
 * Reads user tags from file metadata and writes them into the library for media files whose
 * FileTag2 row is not yet marked as user-tag parsed. The first query builds the full list once,
 * ordered by folder. Each later query slices off up to 64 files and groups them by folder for
 * ProcessFilesByGroup, which handles one group per call and hands control back when the groups run
 * out. When the task completes without being aborted, an existing configuration row is set to
 * "true".
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.MediaLibrary.SmmComponents;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;

#endregion

namespace Ellemex.FileScannerLib
{
    public class UserTagParserTask : TagParserTask
    {
        private List<IGrouping<long, File>> filesReadyToParse;
        private IEnumerator<IGrouping<long, File>> parsingFileEnumerator;
        private List<File> nextItems;
        private List<File> allFilesToProcess;
        private List<File> filesToProcess;
        /// <summary>
        /// With 150 files, the chunks are 64, 64 and 22; the short one sets nextItems to null, so
        /// the following query ends the task.
        /// </summary>
        private int chunkSize = 64;
        private List<File> failedFiles = new List<File>();

        public UserTagParserTask()
            : base(TaskPriority.Medium)
        {
        }

        protected override void QueryForUnparsedFiles()
        {
            LibraryAdapter.Invoke(
                mediaLibrary =>
                {
                    // The candidate list is built once per task instance and never queried again,
                    // so later calls only slice nextItems.
                    if (allFilesToProcess == null)
                    {
                        var entities = mediaLibrary.Entities;
                        var joinFolder =
                            entities.File.Join(entities.Folder, file => file.FKFolder,
                                                   folder => folder.PKFolder, (file, folder) => file).
                                ToList();

                        // Only FileTag2 rows for files that still have IsUserTagParsed unset are
                        // kept, so files already handled are left out of the list.
                        var notParsedFileTags = mediaLibrary.Entities.FileTag2
                                .Where(item => item.KeyType == RefColumnType.File && item.PrimaryKey > 0 && !item.IsUserTagParsed)
                                .Select(item => item.PrimaryKey).ToList();
                        allFilesToProcess = joinFolder.Where(file => FolderTagExtensions.MediaKindStrings.Contains(file.MediaKindString)
                            && !failedFiles.Any(item => item.PKFile == file.PKFile)
                            && notParsedFileTags.Contains(file.PKFile))
                            .OrderBy(file => file.FKFolder)
                            .ToList();

                        nextItems = allFilesToProcess.ToList();
                    }
                },
                DispatcherPriority.Normal);

            // prepare the next chunk
            if (nextItems != null)
            {
                this.filesToProcess = nextItems.Take(chunkSize).ToList();
                nextItems = this.filesToProcess.Count == chunkSize ? nextItems.Skip(chunkSize).ToList() : null;
            }
            else
            {
                this.filesToProcess = null;
            }


            if (filesToProcess.IsNullOrEmpty())
            {
                ActiveStep = null;
                return;
            }

            // The list is ordered by folder, so each group covers all of one folder's files in
            // this chunk.
            filesReadyToParse = new List<IGrouping<long, File>>(filesToProcess.GroupBy(f => f.FKFolder));

            if (!filesReadyToParse.Any())
            {
                ActiveStep = null;
                return;
            }

            if (parsingFileEnumerator != null)
                parsingFileEnumerator.Dispose();
            parsingFileEnumerator = filesReadyToParse.GetEnumerator();
            ActiveStep = ProcessFilesByGroup;
        }

        /// <summary>
        /// Handles one folder group per call; once MoveNext fails, control goes back to
        /// QueryForUnparsedFiles for the next chunk.
        /// </summary>
        protected override void ProcessFilesByGroup()
        {
            if (parsingFileEnumerator == null || !parsingFileEnumerator.MoveNext())
            {
                ActiveStep = QueryForUnparsedFiles;
                return;
            }

            var group = parsingFileEnumerator.Current;
            if (group == null)
                return;

            LibraryAdapter.Invoke(
                mediaLibrary =>
                {
                    var filesMetadata = CreateFilesMetadata(group);
                    // An empty result, where no file's metadata could be read, skips the library
                    // call, but Save still runs.
                    if (!filesMetadata.IsNullOrEmpty())
                        mediaLibrary.AddUserMetaTagsToFiles(filesMetadata);
                    mediaLibrary.Save(true);
                },
                DispatcherPriority.Normal);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static IObjectMetadata GetMetaData(File file)
        {
            IObjectMetadata objectMetadata = null;
            try
            {
                // Only the FileTags property is requested, keyed by the file's recorded
                // modification time.
                objectMetadata = GlobalMetadataProvider.GetMetadata(new MediaPath(file.Uri, false), new IPropertyKey[] { PropertyKeyFactory.Create(PredefinedPropertyKey.FileTags) }, file.FileModificationTime, GmdsUpdate.Full);
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
            return objectMetadata;
        }

        /// <summary>
        /// Returns null for a null group and otherwise a list that may be empty; files whose
        /// metadata came back null are left out rather than sent with empty data.
        /// </summary>
        private static IEnumerable<KeyValuePair<File, IObjectMetadata>> CreateFilesMetadata(IEnumerable<File> filesGroup)
        {
            if (filesGroup == null)
                return null;

            var filesMetadata = new List<KeyValuePair<File, IObjectMetadata>>();
            foreach (var file in filesGroup)
            {
                IObjectMetadata objectMetadata = GetMetaData(file);

                if (file != null && objectMetadata != null)
                {
                    filesMetadata.Add(new KeyValuePair<File, IObjectMetadata>(file, objectMetadata));                                   
                }
            }
            return filesMetadata;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && parsingFileEnumerator != null)
            {
                parsingFileEnumerator.Dispose();
                parsingFileEnumerator = null;
            }
        }

        public override void TaskCompleted(object sender, TaskCompletedEventArgs e)
        {
            // Null arguments return before the base handler runs, so nothing is recorded for such
            // a call.
            if (e == null || e.Task == null)
                return;

            base.TaskCompleted(sender, e);
            if (!IsAborted)
            {
                MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                    {
                        // The flag is only updated when its row already exists; no row is created
                        // when it is missing.
                        var config = mediaLibrary.Entities.Configuration
                            .Where(item => item.Key == "LibraryUpgrade.UserTagUpgraded.Bool").FirstOrDefault();
                        if (config != null)
                        {
                            config.Value = "true";
                            mediaLibrary.Save(true);
                        }
                    }
                    , DispatcherPriority.Normal);
            }
        }
    }
}
