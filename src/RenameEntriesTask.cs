/*
 * Updates media library entries for items renamed on disk, working through them in chunks of up to
 * 64. Each chunk is split into renamed folders (entries whose new path is an existing directory)
 * and files, which are grouped by the library name of their new parent folder. One
 * LibraryAdapter.Invoke call renames the folders, then the files, saves, and tags the files that
 * RenameFile newly created. The newAddedFiles list carries those files from RenameFile to
 * UpdateTagsForAddedItems within that call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Objects;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Library.Diagnostics;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using File = Ellemex.Framework.MediaLibrary.File;
using Task = System.Threading.Tasks.Task;

namespace Ellemex.FileScannerLib
{
    using MediaLibrary = Ellemex.Framework.MediaLibrary.MediaLibrary;

    public class RenameEntriesTask : UpdateTask
    {
        /// <summary>
        /// Each ProcessChunk call handles at most this many entries inside a single
        /// LibraryAdapter.Invoke call.
        /// </summary>
        private const int chunkSize = 64;

        #region New added files to detect Tags

        /// <summary>
        /// RenameFile fills this with the entries it created, each with its metadata.
        /// UpdateTagsForAddedItems consumes it after the save and replaces it, so it only ever
        /// holds the current chunk's additions.
        /// </summary>
        private List<FileUpdateInfo> newAddedFiles = new List<FileUpdateInfo>();

        #endregion

        public RenameEntriesTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files)
            : base(libraryAdapter, fileSystem, drive, files)
        {
        }

        protected override bool ProcessChunk()
        {
            IList<FileUpdateInfo> chunk = FileUpdateInfoEnumerator.Take(chunkSize);
            if (!chunk.Any())
                return false;

            // An entry counts as a folder only if its new path exists as a directory right now, so
            // a renamed folder that has since been deleted is handled as a file.
            FileUpdateInfo[] remainingFiles = chunk.Where(item => !FileSystem.DirectoryExists(item.FileUri)).ToArray();
            FileUpdateInfo[] renamedFolders = chunk.Except(remainingFiles).ToArray();
            IGrouping<string, FileUpdateInfo>[] filesByFolder = remainingFiles.GroupBy(file => LibraryPathHelper.GetFolderNamePart(Drive.DriveName, FileSystem.GetDirectoryName(file.FileUri))).ToArray();

            LibraryAdapter.Invoke((mediaLibrary) =>
                {
                    // Folders are renamed before files because the file groups are keyed by new
                    // folder names, which can match a folder renamed in this chunk only after
                    // RenameFolder has run.
                    foreach (FileUpdateInfo renamedFolder in renamedFolders)
                        RenameFolder(mediaLibrary, renamedFolder);

                    foreach (IGrouping<string, FileUpdateInfo> fileGroup in filesByFolder)
                    {
                        Folder folderEntity = Drive.GetFolder(fileGroup.Key);
                        // Files whose new parent folder has no library entry are skipped, so they
                        // are neither renamed nor added.
                        if (folderEntity == null)
                            continue;

                        foreach (FileUpdateInfo fileUpdateInfo in fileGroup)
                        {
                            RenameFile(mediaLibrary, folderEntity, fileUpdateInfo);
                        }
                    }

                    mediaLibrary.Save(true);

                    UpdateTagsForAddedItems(mediaLibrary);

                }, DispatcherPriority.Normal);

            return true;
        }

        /// <summary>
        /// Renames a folder entry and the entries below it by swapping the old path prefix for the
        /// new one. Entries the drive already holds under the new name are deleted and saved first,
        /// so that no path is held twice.
        /// </summary>
        private void RenameFolder(MediaLibrary mediaLibrary, FileUpdateInfo fileUpdateInfo)
        {
            // Note: LibraryPath used in database scheme
            //       FileSystem uses local path
            string newFolderName = LibraryPathHelper.GetFolderNamePart(fileUpdateInfo.FileUri);
            // Both names get a trailing separator so that prefix matching and the Substring
            // arithmetic below work on whole folder names; on Windows, \Photos\2019 becomes
            // \Photos\2019\.
            if (!newFolderName.EndsWith(@"\", StringComparison.OrdinalIgnoreCase)
                && !newFolderName.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                newFolderName += System.IO.Path.DirectorySeparatorChar;

            string folderName = LibraryPathHelper.GetFolderNamePart(fileUpdateInfo.OldFileUri);
            if (!folderName.EndsWith(@"\", StringComparison.OrdinalIgnoreCase)
                && !folderName.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                folderName += System.IO.Path.DirectorySeparatorChar;


            Folder[] foldersInTheWay = Drive.GetFoldersRecursive(newFolderName).ToArray();
            // The new folder may already exist in the database; such entries are removed
            // before the old folder entries are renamed.
            if (foldersInTheWay.Any())
            {
                // Remove all folders to avoid doubled using...
                foreach (Folder folderInTheWay in foldersInTheWay)
                {
                    folderInTheWay.Drive = Drive;
                    mediaLibrary.Entities.DeleteObject(folderInTheWay);
                }

                mediaLibrary.Save(true);
            }

            // This lookup comes before UpdateFolderTagByRenamedFolder and before any name changes,
            // so it still uses the old names.
            Folder[] matchingFolders = Drive.GetFoldersRecursive(folderName).ToArray();

            // Note: The UpdateFolderTagByRenamedFolder uses the LibraryPath-Version like database
            mediaLibrary.UpdateFolderTagByRenamedFolder(Drive, matchingFolders, folderName, newFolderName);

            foreach (Folder folder in matchingFolders)
            {
                // The folder whose name equals the old name is left for the step below. Deeper
                // folders swap the prefix: with old \Photos\2019\ and new \Photos\Trip\,
                // \Photos\2019\Beach\ becomes \Photos\Trip\ + Beach\ = \Photos\Trip\Beach\.
                if (!folder.FolderName.Equals(folderName))
                    folder.FolderName = newFolderName + folder.FolderName.Substring(folderName.Length);
            }

            // After renaming update the trailing file system folder in case
            // of localization...
            Folder matchingFolder = Drive.GetFolder(folderName);
            if (matchingFolder != null)
            {
                matchingFolder.FolderName = newFolderName;
                string oldName = FileSystem.GetLocalizedFolderName(fileUpdateInfo.OldFileUri);
                string newName = FileSystem.GetLocalizedFolderName(fileUpdateInfo.FileUri);
                // Only when the localized display name changes do the files directly in this
                // folder get the new name as their EventName; files in subfolders keep theirs.
                if (oldName != newName)
                {
                    foreach (File file in matchingFolder.Files.ToArray())
                        file.EventName = newName;
                }
            }
        }

        /// <summary>
        /// Updates the file entry found under the old or the new path. If there is none, and the
        /// file is a supported media file, it creates a new entry and queues it for tagging. Errors
        /// while reading metadata or creating the entry are traced and give null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private File RenameFile(MediaLibrary mediaLibrary, Folder folderEntity, FileUpdateInfo fileUpdateInfo)
        {
            if (folderEntity == null || fileUpdateInfo == null)
                return null;

            var folderName = LibraryPathHelper.GetFolderNamePart(FileSystem.GetDirectoryName(fileUpdateInfo.FileUri));
            var fileName = LibraryPathHelper.GetFileNamePart(fileUpdateInfo.FileUri);
            var extension = LibraryPathHelper.GetExtensionPart(fileUpdateInfo.FileUri);

            // The old path is tried first; the fallback to the new path finds an entry that
            // already carries the new name.
            File fileEntity = folderEntity.GetFile(fileUpdateInfo.OldFileUri);
            if (fileEntity == null)
                fileEntity = folderEntity.GetFile(fileUpdateInfo.FileUri);

            if (fileEntity != null)
            {
                fileEntity.FileName = fileName;
                fileEntity.Extension = extension;
                fileEntity.IsFileBackedUp = false;

                return fileEntity;
            }

            // With no entry under either path, the file is added only if its extension is
            // supported, its metadata gives a defined media kind and its file info can be read.
            if (FileExtensions.IsSupported(extension))
            {
                try
                {
                    MetadataProvider metadataProvider = MetadataProvider.Create(fileUpdateInfo.FileUri);
                    if (metadataProvider.MediaKind != MediaKind.Undefined)
                    {
                        IFileInfo fileInfo = FileSystem.GetFileInfo(fileUpdateInfo.FileUri);
                        if (fileInfo != null)
                        {
                            Uri parentLocalFolder = FileSystem.GetDirectoryName(fileInfo.Uri);
                            if (folderEntity == null)
                                folderEntity = mediaLibrary.ForceFolder(Drive, folderName);

                            fileEntity = File.CreateFile(0, folderEntity.PKFolder, fileName, extension, metadataProvider.FileSize, fileInfo.LastWriteTimeUtc, fileInfo.CreationTimeUtc, metadataProvider.MediaKind.ToString(), FileSystem.GetLocalizedFolderName(parentLocalFolder), MediaLibrary.GenerateGuid(), DateTime.Now);
                            fileEntity.Folder = folderEntity;
                            fileEntity.Title = fileName;
                            fileEntity.ThumbnailState = ThumbnailState.Unavailable;
                            fileEntity.UpdateMetadataFrom(metadataProvider);
                            mediaLibrary.Entities.AddToFile(fileEntity);

                            // Remember for splitted Tagging
                            fileUpdateInfo.FileEntity = fileEntity;
                            fileUpdateInfo.Metadata = metadataProvider;
                            newAddedFiles.Add(fileUpdateInfo);
                        }
                    }
                }
                catch (Exception exc)
                {
                    MHStackTrace.Instance.Trace(exc);
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Passes every queued file, paired with its metadata, to AddTagsToFiles in one call, then
        /// replaces the list so the next chunk starts empty.
        /// </summary>
        private void UpdateTagsForAddedItems(MediaLibrary mediaLibrary)
        {
            if (!newAddedFiles.IsNullOrEmpty())
            {
                var files = newAddedFiles.Select(item => new KeyValuePair<File, MetadataProvider>(item.FileEntity, item.Metadata));
                mediaLibrary.AddTagsToFiles(files);
                newAddedFiles = new List<FileUpdateInfo>();
            }
        }
    }
}
