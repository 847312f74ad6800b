using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    /// <summary>
    /// Adds folder tags to files whose tag rows are not yet marked as parsed. It alternates between
    /// QueryForUnparsedFiles and ProcessFilesByGroup through ActiveStep, and a null ActiveStep ends
    /// the task.
    /// </summary>
    public class FolderTagParserTask : TagParserTask
    {
        /// <summary>
        /// Field contains the files which appears in some groups but the files are not parsed by tag yet.
        /// </summary>
        private List<IGrouping<long, File>> filesReadyToParse;

        /// <summary>
        /// Enumerator for groups of files which are ready to parse.
        /// </summary>
        private IEnumerator<IGrouping<long, File>> parsingFileEnumerator;

        /// <summary>
        /// The chunk size for processing unparsed tags.
        /// </summary>
        private int chunkSize = 400;

        /// <summary>
        /// Contains files which are failed to add folder tag.
        /// These item shall not be processed if it's failed.
        /// </summary>
        private List<File> failedFiles = new List<File>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderTagParserTask" /> class.
        /// </summary>
        public FolderTagParserTask() : base(TaskPriority.Low)
        {

        }

        /// <summary>
        /// Load files which are ready for tag parsing.
        /// </summary>
        protected override void QueryForUnparsedFiles()
        {
            List<File> filesToProcess = null;

            LibraryAdapter.Invoke(
                mediaLibrary =>
                {
                    Entities entities = mediaLibrary.Entities;
                    // The inner join drops files that have no matching folder row.
                    var files = entities.File.Join(entities.Folder, file => file.FKFolder, folder => folder.PKFolder,
                                                    (file, folder) => file).ToList();
                    // A null IsFolderTagParsed counts as not parsed, the same as false.
                    var notParsedFileTags =
                        mediaLibrary.Entities.FileTag2.Where(
                            item => item.KeyType == RefColumnType.File && item.PrimaryKey > 0 &&
                                                            (!item.IsFolderTagParsed.HasValue || !item.IsFolderTagParsed.Value)).Select(item => item.PrimaryKey).ToList();
                    // Files that failed earlier in this task are skipped. Ordering by folder keeps
                    // each folder's files together, so one pass of at most 400 files forms few
                    // groups.
                    filesToProcess =
                        files.Where(file => FolderTagExtensions.MediaKindStrings.Contains(file.MediaKindString))
                            .Where(file => !this.failedFiles.Any(item => item.PKFile == file.PKFile))
                            .Where(file => notParsedFileTags.Contains(file.PKFile))
                            .OrderBy(file => file.FKFolder)
                            .Take(this.chunkSize)
                            .ToList();
                }, DispatcherPriority.Normal);

            // No unparsed files are left, and the null ActiveStep ends the task.
            if (filesToProcess.IsNullOrEmpty())
            {
                this.ActiveStep = null;
                return;
            }

            this.filesReadyToParse = new List<IGrouping<long, File>>(filesToProcess.GroupBy(f => f.FKFolder));
            if (!this.filesReadyToParse.Any())
            {
                this.ActiveStep = null;
                return;
            }

            // The enumerator from the previous pass is disposed before it is replaced.
            if (this.parsingFileEnumerator != null)
            {
                this.parsingFileEnumerator.Dispose();
            }

            this.parsingFileEnumerator = this.filesReadyToParse.GetEnumerator();
            this.ActiveStep = this.ProcessFilesByGroup;
        }

        /// <summary>
        /// Process files group by group.
        /// </summary>
        protected override void ProcessFilesByGroup()
        {
            // After the last group, the task goes back to querying. Files still not marked as
            // parsed then come up again.
            if (this.parsingFileEnumerator == null || !this.parsingFileEnumerator.MoveNext())
            {
                this.ActiveStep = this.QueryForUnparsedFiles;
                return;
            }

            IGrouping<long, File> group = this.parsingFileEnumerator.Current;
            // A null group is skipped, and the next call moves to the following group.
            if (group == null)
            {
                return;
            }


            LibraryAdapter.Invoke(mediaLibrary =>
            {
                Folder folder = Folder.GetFolder(mediaLibrary.Entities, group.Key);

                // A missing folder row skips the group without adding its files to failedFiles.
                if (folder != null)
                {
                    // On failure the group's files join failedFiles, so later queries of this task
                    // leave them out.
                    if (!mediaLibrary.AddFolderTagToFiles(folder, group, true))
                    {
                        this.failedFiles.AddRange(group);
                    }

                    mediaLibrary.Save(true);
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Releases all resources used by <see cref="FolderTagParserTask"/>.
        /// </summary>
        /// <param name="disposing">Determines if it is explicit disposing of the task.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Since parsingFileEnumerator is an enumerator with resources allocated, it'll be disposed when Dispose gets called explicitly.
            // It is essential to call Dispose on this enumerator to release its resources.
            if (disposing && this.parsingFileEnumerator != null)
            {
                this.parsingFileEnumerator.Dispose();
                this.parsingFileEnumerator = null;
            }
        }       
    }
}
