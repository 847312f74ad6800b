/*
 * Deletes the media-library entries for a set of files and folders, working through them in chunks
 * of up to 100 per ProcessChunk call inside LibraryAdapter.Invoke. In each chunk, file entries are
 * deleted first and marked Processed. Entries that did not match a file are then treated as
 * folders, and their folder subtrees are removed. Once no entries remain, pending indexed-folder
 * changes and the library are saved, and false is returned to end the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using System.Data.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.FileScannerLib
{
	public class DeleteEntriesTask : UpdateTask
	{
        /// <summary>
        /// Upper bound on how many update entries one ProcessChunk call handles.
        /// </summary>
        const int chunkSize = 100;
        public DeleteEntriesTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files)
            : base(libraryAdapter, fileSystem, drive, files)
		{
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            // The delegate's result is this method's result: true after a chunk was handled, false
            // once no entries were left.
            return LibraryAdapter.Invoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary)
            {
                var fileUpdateInfos = FileUpdateInfoEnumerator.Take(chunkSize);

                if (fileUpdateInfos.Any() == false)
                {
                    // IndexedFolders may be null, so its pending changes are saved only when it
                    // exists.
                    if (mediaLibrary.IndexedFolders != null)
                    {
                        mediaLibrary.IndexedFolders.SaveChanges(false);
                    }
                    mediaLibrary.Save(true);
                    return false;
                }

                // The order matters: DeleteFolderEntries skips entries that DeleteFileEntries
                // marked Processed. A failure is traced and true is still returned, so later
                // chunks still run.
                try
                {
                    DeleteFileEntries(mediaLibrary, fileUpdateInfos);
                    DeleteFolderEntries(mediaLibrary, fileUpdateInfos);

                    mediaLibrary.Save(true);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
                return true;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Every entry not matched as a file is read as a folder path. All library folders at and
        /// below it on this Drive are deleted. The path is removed from the indexed folders only
        /// when at least one folder entity was found.
        /// </summary>
        private void DeleteFolderEntries(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary, IList<FileUpdateInfo> fileUpdateInfos)
        {
            foreach (var fileInfo in fileUpdateInfos)
            {
                if (!fileInfo.Processed)
                {
                    var folderName = LibraryPathHelper.GetFolderNamePart(this.Drive.DriveName, fileInfo.FileUri);
                    var folders = Drive.GetFoldersRecursive(folderName).ToArray();
                    if (folders.Any())
                    {
                        foreach (var folder in folders)
                        {
                            Folder.DeleteFolder(mediaLibrary, folder);
                        }

                        if (mediaLibrary.IndexedFolders != null)
                        {
                            mediaLibrary.IndexedFolders.Remove(this.Drive, fileInfo.FileUri.LocalPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entries are grouped by their parent folder name, so each library folder is looked up
        /// once per group. Each file found there is deleted and marked Processed, and the folder's
        /// own name is then removed as a tag from the deleted files.
        /// </summary>
        private void DeleteFileEntries(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary, IList<FileUpdateInfo> fileUpdateInfos)
        {
            var filesByFolder = fileUpdateInfos.GroupBy(fileInfo =>
                LibraryPathHelper.GetFolderNamePart(this.Drive.DriveName, FileSystem.GetDirectoryName (fileInfo.FileUri)));

            foreach (var files in filesByFolder)
            {
                string key = files.Key;
                var folder = this.Drive.GetFolder(key);
                
                if (folder != null)
                {
                    var deletedFiles = new List<File>();

                    foreach (var file in files)
                    {
                        var deletedFile = folder.GetFile(file.FileUri);
                        if (deletedFile != null)
                        {
                            mediaLibrary.Entities.DeleteObject(deletedFile);
                            file.Processed = true;
                            deletedFiles.Add(deletedFile);
                        }
                    }

                    if (deletedFiles.Any())
                    {
                        // Example: a FolderName such as "\Photos\Trip\" trims to "\Photos\Trip",
                        // with the last separator at index 7, giving keyword "Trip". A name whose
                        // only separator is at index 0 (e.g. "\Photos"), or that has none, yields
                        // no tag removal.
                        var searchIndex = folder.FolderName.TrimEnd('\\').LastIndexOf('\\');
                        if (searchIndex > 0)
                        {
                            var keyword = folder.FolderName.Substring(searchIndex + 1).TrimEnd('\\');
                            if (string.IsNullOrEmpty(keyword) == false)
                            {
                                mediaLibrary.DeleteFilesFolderTag(deletedFiles, new List<string> { keyword });
                            }
                        }
                    }
                }
            }
        }
	}
}
