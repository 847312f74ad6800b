/*
 * Adds folder tags to media files, then album tags to files of certain playlists, working in
 * chunks of up to 400 files. QueryForUnparsedFiles picks the next chunk, groups it by folder or by
 * album name, and hands control to ProcessFilesByGroup or ProcessAlbumFilesByGroup through
 * ActiveStep. Those handle one group per call and send control back to the query once their
 * enumerator runs out. The folder phase runs until a query finds no media file that lacks a
 * FileTag2 row and is not in failedFiles; the album phase then walks a list built once. An empty
 * album chunk clears ActiveStep, leaving no next step.
 */
#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;

#endregion

namespace Ellemex.FileScannerLib
{
    public class TagUpgradeTask : TagParserTask
    {
        /// <summary>
        /// Folder-phase groups for the current chunk, keyed by FKFolder; parsingFileEnumerator
        /// walks it one group per ProcessFilesByGroup call.
        /// </summary>
        private List<IGrouping<long, File>> filesReadyToParse;
        private IEnumerator<IGrouping<long, File>> parsingFileEnumerator;
        private IEnumerator<IGrouping<string, PlaylistFileInfo>> parsingPlaylistFileEnumerator;
        /// <summary>
        /// Media-kind files with an existing folder, ordered by FKFolder; built once on the first
        /// folder-phase query and reused afterwards.
        /// </summary>
        private List<File> files;
        /// <summary>
        /// Set once a folder-phase query finds nothing left, and never reset, so later queries go
        /// straight to the album phase.
        /// </summary>
        private bool IsFolderTagUpgraded;
        private int chunkSize = 400;
        /// <summary>
        /// Files whose folder tagging reported failure; they are excluded from later queries so the
        /// same chunk is not picked again and again.
        /// </summary>
        private List<File> failedFiles = new List<File>();
        /// <summary>
        /// Album entries not yet handed out; null once a chunk comes back shorter than chunkSize.
        /// </summary>
        private List<PlaylistFileInfo> nextItems;
        private List<PlaylistFileInfo> playlistFileInfos;
        private List<IGrouping<string, PlaylistFileInfo>> playlistFilesReadyToParse;

        public TagUpgradeTask()
            : base(TaskPriority.Low)
        {
        }

        protected override void QueryForUnparsedFiles()
        {
            List<File> filesToProcess = null;
            List<PlaylistFileInfo> files = null;

            #region upgrade folders

            // The local files variable shadows the field, so the cached folder list is reached
            // through this.files.
            if (!IsFolderTagUpgraded)
            {
                // upgrade only folders
                LibraryAdapter.Invoke(
                    mediaLibrary =>
                    {
                        var entities = mediaLibrary.Entities;
                        if (this.files == null)
                        {
                            var joinFolder =
                                entities.File.Join(entities.Folder, file => file.FKFolder,
                                                       folder => folder.PKFolder, (file, folder) => file).
                                    ToList();


                            this.files = joinFolder.Where(file => FolderTagExtensions.MediaKindStrings.Contains(file.MediaKindString)).OrderBy(file => file.FKFolder).ToList();
                        }

                        // FileTag2 keys are read again on every query, so files tagged by the
                        // previous chunk drop out of the next one without any cursor.
                        var parsedFileTags = entities.FileTag2
                            .Where(item => item.KeyType == RefColumnType.File && item.PrimaryKey > 0)
                            .Select(item => item.PrimaryKey).ToList();
                        filesToProcess =
                            this.files.Where(
                                item => !parsedFileTags.Contains(item.PKFile) && !failedFiles.Any(file => file.PKFile == item.PKFile))
                                .Take(chunkSize)
                                .ToList();
                    },
                    DispatcherPriority.Normal);

                if (filesToProcess.IsNullOrEmpty())
                {
                    IsFolderTagUpgraded = true;
                }
            }

            # endregion

            #region upgrade album folders

            // Not an else branch: when the folder phase has just run out, the album phase starts
            // in this same call.
            if (IsFolderTagUpgraded) // upgrade album folders
            {
                LibraryAdapter.Invoke(
                    mediaLibrary =>
                    {
                        // The album list is built only once, because playlistFileInfos stays
                        // non-null after the first pass.
                        if (this.playlistFileInfos == null)
                        {
                            playlistFileInfos = new List<PlaylistFileInfo>();

                            foreach (var album in mediaLibrary.Entities.Playlist.Where(item => item.TypeAsNumber == 2).ToList())
                            {
                                var fileKeys = mediaLibrary.Entities.PlaylistFile.Where(item => album.PKPlaylist == item.FKPlaylist)
                                    .Select(item => item.FKFile).ToList();
                                // A file in several albums gets one entry per album, and each
                                // entry carries its own album name.
                                var playlistFileInfo =
                                    mediaLibrary.Entities.File.ToList().Where(f => fileKeys.Contains(f.PKFile)).Select(f => new PlaylistFileInfo() { File = f, AlbumName = album.Name }).ToList();
                                playlistFileInfos.AddRange(playlistFileInfo);
                            }
                            nextItems = playlistFileInfos.ToList();
                        }

                    },
                    DispatcherPriority.Normal);

                if (nextItems != null)
                {
                    files = nextItems.Take(chunkSize).ToList();
                    // With 900 entries, chunks are 400, 400 and 100; the short last chunk sets
                    // nextItems to null, so the next query ends the task. With exactly 800, the
                    // second chunk leaves an empty list, and the next take returns nothing.
                    nextItems = files.Count == chunkSize ? nextItems.Skip(chunkSize).ToList() : null;
                }
                else
                {
                    files = null;
                }

                if (files.IsNullOrEmpty())
                {
                    ActiveStep = null;
                    return;
                }
            }

            #endregion

            #region prepare files for folder upgrade parse

            // Reached with a non-empty filesToProcess, because an empty folder query has already
            // switched the flag and gone through the album block.
            if (!IsFolderTagUpgraded)
            {
                // Sorting by FKFolder in the cached list keeps each folder's files together, but
                // GroupBy alone already yields one group per folder.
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

                return;
            }

            #endregion

            #region  prepare files for album folder parse

            playlistFilesReadyToParse = new List<IGrouping<string, PlaylistFileInfo>>(files.GroupBy(f => f.AlbumName));

            if (!playlistFilesReadyToParse.Any())
            {
                ActiveStep = null;
                return;
            }

            if (parsingPlaylistFileEnumerator != null)
                parsingPlaylistFileEnumerator.Dispose();
            parsingPlaylistFileEnumerator = playlistFilesReadyToParse.GetEnumerator();
            ActiveStep = ProcessAlbumFilesByGroup;

            #endregion

        }

        /// <summary>
        /// Handles one folder group per call, so each step stays short; running past the last group
        /// returns control to QueryForUnparsedFiles for the next chunk.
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
                    var folder = Framework.MediaLibrary.Folder.GetFolder(mediaLibrary.Entities, group.Key);
                    if (folder != null)
                    {
                        if (!mediaLibrary.AddFolderTagToFiles(folder, group, true))
                        {

                            // The failed group is kept in failedFiles, so the next query leaves
                            // these files out even though they still lack a FileTag2 row.
                            failedFiles.AddRange(group);
                        }
                        // Saving after each group makes the new FileTag2 rows visible to the next
                        // query's filter.
                        mediaLibrary.Save(true);
                    }

                },
                DispatcherPriority.Normal);
        }

        /// <summary>
        /// Walks album groups one per call, like ProcessFilesByGroup, and returns to the query when
        /// the chunk is done.
        /// </summary>
        protected void ProcessAlbumFilesByGroup()
        {
            if (parsingPlaylistFileEnumerator == null || !parsingPlaylistFileEnumerator.MoveNext())
            {
                ActiveStep = QueryForUnparsedFiles;
                return;
            }

            var group = parsingPlaylistFileEnumerator.Current;
            if (group == null)
                return;

            LibraryAdapter.Invoke(
                mediaLibrary =>
                {
                    var list = group.ToList().Select(item => item.File);
                    // The group key is the album name, passed as the only tag for every file in
                    // the group.
                    mediaLibrary.AddAlbumTagToFiles(list, new List<string> { group.Key });
                    mediaLibrary.Save(true);
                },
                DispatcherPriority.Normal);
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

        /// <summary>
        /// Pairs a library file with the name of the album playlist it was found in.
        /// </summary>
        struct PlaylistFileInfo
        {
            public File File { get; set; }
            public string AlbumName { get; set; }
        }
    }
}
