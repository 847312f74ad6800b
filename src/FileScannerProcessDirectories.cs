/*
 * Drives a stepwise import of already scanned directories and files into the media library
 * database, one small step per ProcessChunk call, so a caller can spread the work over many calls.
 * The steps run in a fixed order held in activeSubtask: CreateDirectoryEntries once, then
 * ProcessDirectoryContent once per directory, then ProcessFiles once per file, and finally null,
 * after which ProcessChunk returns false. Directory steps link library folder and file rows to
 * what was found on disk, and delete file rows with no match; file steps read metadata and buffer
 * files, handing full buffers to UpdateMediaLibrary. All database work runs inside
 * libraryAdapter.Invoke at Normal dispatcher priority. The CODE_ANALYSIS symbol keeps the
 * SuppressMessage attributes in the build, because that attribute is conditional on it.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    using System.Runtime;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Library.Extensions;
    using Ellemex.MediaLibrary;

    sealed internal class FileScannerProcessDirectories : IDisposable
    {
        /// <summary>
        /// Shared by every instance because it is static: it counts files passed to
        /// UpdateMediaLibrary since the last save there, and is set back to 0 whenever that method
        /// saves.
        /// </summary>
        static int changedFileCount = 0;
        IList<DirectoryScanInfo> scannedDirectories;

        /// <summary>
        /// Number of files gathered before a database update; 200 by default and 128 when the
        /// source is a WPD device.
        /// </summary>
        private int UpdateDatabaseChunkSize = 200;

        readonly LibraryAdapter libraryAdapter;
        readonly FileScannerSettings settings;
        /// <summary>
        /// The step ProcessChunk runs next; null means the import is finished or was stopped
        /// because a file went offline.
        /// </summary>
        Action activeSubtask;

        /// <summary>
        /// Created in CreateDirectoryEntries and advanced one directory per ProcessDirectoryContent
        /// call.
        /// </summary>
        IEnumerator<DirectoryScanInfo> directoryEnumerator;
        /// <summary>
        /// Created when the directory enumerator is exhausted; it walks every file of every
        /// remaining directory, one per ProcessFiles call.
        /// </summary>
        IEnumerator<FileScanInfo> scannedFilesEnumerator;

        /// <summary>
        /// Files whose metadata was read and that wait for the next UpdateMediaLibrary batch;
        /// replaced by a new list after each flush.
        /// </summary>
        List<FileScanInfo> filesReadyForUpdate;

        readonly Drive driveEntity;

        /// <summary>
        /// Raised after each processed batch, but only when the drive is not a local drive.
        /// </summary>
        public static event EventHandler<EventArgs> FileScannerProgressChanged;

        readonly VolumeDescriptor volumeDescriptor;

        /// <summary>
        /// Counts batches handed to UpdateMediaLibrary from ProcessFiles.
        /// </summary>
        int saveCount;

        /// <summary>
        /// True when the first scanned directory's URI begins with "wpd", compared without regard
        /// to case.
        /// </summary>
        bool isWPDDevice;

        readonly IFileSystem fileSystem;

        readonly Ellemex.Framework.MediaLibrary.FolderManagement.IIndexedFolder indexedFolder;

        /// <summary>
        /// Every argument is required and a null one throws ArgumentNullException; indexedFolder is
        /// checked before its Drive is read, and a null Drive throws ArgumentException.
        /// </summary>
        public FileScannerProcessDirectories(LibraryAdapter libraryAdapter, Ellemex.Framework.MediaLibrary.FolderManagement.IIndexedFolder indexedFolder, IFileSystem fileSystem, FileScannerSettings settings, IList<DirectoryScanInfo> scannedDirectories)
        {
            if (libraryAdapter == null)
            {
                throw new ArgumentNullException("libraryAdapter");
            }

            if (indexedFolder == null)
            {
                throw new ArgumentNullException("indexedFolder");
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException("fileSystem");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            if (scannedDirectories == null)
            {
                throw new ArgumentNullException("scannedDirectories");
            }

            this.scannedDirectories = scannedDirectories;
            this.libraryAdapter = libraryAdapter;
            this.fileSystem = fileSystem;
            this.settings = settings;
            // The first ProcessChunk call creates or links the folder rows.
            this.activeSubtask = this.CreateDirectoryEntries;

            this.indexedFolder = indexedFolder;
            this.driveEntity = indexedFolder.Drive;
            if (this.driveEntity == null)
            {
                throw new ArgumentException("driveEntity can not be null");
            }
            // Used by GetFolderMediaObjectId to turn folder names into media paths on this volume.
            this.volumeDescriptor = VolumeDescriptor.Deserialize(indexedFolder.Drive.VolumeId);

            if (scannedDirectories.Count() > 0 && scannedDirectories.ElementAt(0) != null && scannedDirectories.ElementAt(0).DirectoryInfo != null
                && scannedDirectories.ElementAt(0).DirectoryInfo.Uri != null &&
                scannedDirectories.ElementAt(0).DirectoryInfo.Uri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
            {
                this.isWPDDevice = true;
                this.UpdateDatabaseChunkSize = 128;
            }
            // Capacity matches the batch size, since the list is flushed as soon as it reaches
            // that count.
            this.filesReadyForUpdate = new List<FileScanInfo>(this.UpdateDatabaseChunkSize);
        }

        /// <summary>
        /// Runs one step and returns true if it completed; when there is nothing left to run, or
        /// the step threw, it returns false. An exception is traced, and activeSubtask keeps the
        /// step that failed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal bool ProcessChunk()
        {
            if (this.activeSubtask != null)
            {
                try
                {
                    this.activeSubtask();
                    return true;
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }
            return false;
        }

        /// <summary>
        /// In one Invoke, each directory gets its folder name, the existing Folder row for this
        /// drive and name, and its media object id; the row is created when missing, and the
        /// directory keeps both name and row for later steps. One save follows for all directories;
        /// afterwards only directories with a row whose PKFolder is not 0 are kept. New rows are
        /// created with key 0, so if the save fails they are dropped from the rest of the run.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void CreateDirectoryEntries()
        {
            this.libraryAdapter.Invoke((mediaLibrary) =>
            {
                foreach (var scannedDirectory in this.scannedDirectories)
                {
                    try
                    {
                        string folderName = LibraryPathHelper.GetFolderNamePart(this.driveEntity.DriveName, scannedDirectory.DirectoryInfo.Uri);
                        var folderEntity = GetFolderQuery.Invoke(mediaLibrary.Entities, this.driveEntity.PKDrive, folderName).FirstOrDefault();

                        MediaObjectId folderMediaObjectId = this.GetFolderMediaObjectId(folderName);
                        if (folderMediaObjectId == null)
                        {
                            // A directory without a media object id is skipped, so FolderName and
                            // FolderEntity are not assigned for it here.
                            continue;
                        }

                        // Directories with no files get no new folder row; with FolderEntity null
                        // they are then removed by the filter below.
                        if (folderEntity == null && scannedDirectory.Files.Any())
                        {
                            folderEntity = Folder.CreateFolder(0, this.driveEntity.PKDrive, folderName, folderMediaObjectId.FolderId);
                            mediaLibrary.Entities.AddToFolder(folderEntity);
                        }

                        if (folderEntity != null)
                        {
                            // Existing rows are also attached to this drive, and their media
                            // object folder id is brought up to date when it differs.
                            folderEntity.Drive = this.driveEntity;
                            if (folderEntity.MediaObjectFolderId != folderMediaObjectId.FolderId)
                            {
                                folderEntity.MediaObjectFolderId = folderMediaObjectId.FolderId;
                            }
                        }

                        scannedDirectory.FolderName = folderName;
                        scannedDirectory.FolderEntity = folderEntity;
                    }
                    catch (Exception e)
                    {
                        // An error in one directory is traced and the loop goes on with the next
                        // one.
                        MHStackTrace.Instance.Trace(e);
                    }
                }
                try
                {
                    mediaLibrary.Save(true);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
                // Builds a new list, so scannedDirectories no longer refers to the list passed to
                // the constructor.
                this.scannedDirectories = this.scannedDirectories.Where(item => item.FolderEntity != null && item.FolderEntity.PKFolder != 0).ToList();
            }, DispatcherPriority.Normal);

            // The next step walks the directories one per call.
            this.directoryEnumerator = this.scannedDirectories.GetEnumerator();
            this.activeSubtask = this.ProcessDirectoryContent;
        }

        /// <summary>
        /// Returns the media object id for a folder name, or null if the name cannot be unescaped.
        /// When the library does not store plain names, the name is first unescaped, for example
        /// "My%20Music" to "My Music". It is then wrapped in a MediaPath on this volume and mapped
        /// to an id.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        MediaObjectId GetFolderMediaObjectId(string folderName)
        {
            if (!LibraryAdapter.IsNamePlainInDatabase(this.libraryAdapter.SupportedFeatures))
            {
                try
                {
                    folderName = folderName.TryUnescapeDataString();
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                    return null;
                }
            }

            var mediaPath = MediaPath.CreateFromWindowsPath(this.volumeDescriptor, folderName, true);
            return Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectId(mediaPath);
        }

        /// <summary>
        /// Links each scanned file to the library row with the same name, matched by
        /// fileInfo.FileInfo.Name against the name plus extension key, ignoring case. Files that
        /// fail ShallAddFileGuess are never matched. Each match clears a non-None error state,
        /// points the row at the directory's folder and stores the row in the FileScanInfo.
        /// Example: the library has a.mp3 (in an error state) and b.mp3, and the disk has only
        /// a.mp3, so the counts are 1 mapped and 1 reset.
        /// </summary>
        void MapLibraryFilesToPhysicalFiles(DirectoryScanInfo scannedDirectory, Dictionary<string, Framework.MediaLibrary.File> libraryFiles,
                                out int numberOfMappedFiles, out int numberOfErrorResetFiles)
        {
            numberOfMappedFiles = numberOfErrorResetFiles = 0;
            foreach (FileScanInfo fileInfo in scannedDirectory.Files)
            {
                Framework.MediaLibrary.File fileEntity;
                if (ShallAddFileGuess(fileInfo.FileInfo, this.settings, this.indexedFolder) &&
                    libraryFiles.TryGetValue(fileInfo.FileInfo.Name, out fileEntity))
                {
                    if (fileEntity.ErrorState != Framework.MediaLibrary.FileErrorState.None)
                    {
                        fileEntity.ErrorState = Framework.MediaLibrary.FileErrorState.None;
                        ++numberOfErrorResetFiles;
                    }
                    fileEntity.Folder = scannedDirectory.FolderEntity;
                    fileInfo.FileEntity = fileEntity;
                    ++numberOfMappedFiles;
                }
            }
        }

        /// <summary>
        /// Handles one directory per call; when none are left it builds the flattened file
        /// enumerator and switches to ProcessFiles without doing any file work in this call.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void ProcessDirectoryContent()
        {
            if (this.directoryEnumerator.MoveNext() == false)
            {
                this.scannedFilesEnumerator = GetFileItems(this.scannedDirectories).GetEnumerator();
                this.activeSubtask = this.ProcessFiles;
                return;
            }

            DirectoryScanInfo scannedDirectory = this.directoryEnumerator.Current;
            Framework.MediaLibrary.Folder folderEntity = scannedDirectory.FolderEntity;

            // Directories are kept only when they have a row with a key, so this test skips
            // nothing on the normal path.
            if (folderEntity != null)
            {
                this.libraryAdapter.Invoke((mediaLibrary) =>
                {
                    // ToDictionary throws ArgumentException if two rows in the folder have names
                    // that differ only in case, such as "A.mp3" and "a.mp3".
                    Dictionary<string, Framework.MediaLibrary.File> libraryFiles = mediaLibrary.Entities.File
                    .Where(file => file.FKFolder == folderEntity.PKFolder)
                    .ToDictionary(file => file.FileName + file.Extension, StringComparer.OrdinalIgnoreCase);

                    if (libraryFiles == null)
                    {
                        return;
                    }

                    int numberOfMappedFiles, numberOfResetFiles;
                    MapLibraryFilesToPhysicalFiles(scannedDirectory, libraryFiles,
                                                   out numberOfMappedFiles, out numberOfResetFiles);

                    // Any library row not matched to a scanned file is deleted, which covers files
                    // gone from the drive and files now rejected by ShallAddFileGuess. Example: 3
                    // rows and 2 matches delete 1 row.
                    if (numberOfMappedFiles != libraryFiles.Count)
                    {
                        IEnumerable<Framework.MediaLibrary.File> associatedFileEntities = scannedDirectory.Files.Select(fileInfo => fileInfo.FileEntity)
                                              .Where(fileEntity => fileEntity != null);

                        // Except compares the entity objects themselves, which works because the
                        // mapped FileEntity values come from this same dictionary.
                        Framework.MediaLibrary.File[] filesMissingOnDrive = libraryFiles.Values.Except(associatedFileEntities).ToArray();
                        foreach (Framework.MediaLibrary.File missingFile in filesMissingOnDrive)
                        {
                            mediaLibrary.Entities.DeleteObject(missingFile);
                        }
                    }

                    // A save happens only when rows were deleted or error states were cleared;
                    // re-pointing rows at their folder alone does not trigger one.
                    if (numberOfMappedFiles != libraryFiles.Count || numberOfResetFiles > 0)
                    {
                        try
                        {
                            mediaLibrary.Save(true);
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }
                    }
                }, DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Query for folders on one drive (by drive key) with an exact folder name; the caller
        /// takes only the first result.
        /// </summary>
        private static readonly QueryAdapter2<Framework.MediaLibrary.Entities, long, string, IQueryable<Framework.MediaLibrary.Folder>> GetFolderQuery = new
                    QueryAdapter2<Framework.MediaLibrary.Entities, long, string, IQueryable<Framework.MediaLibrary.Folder>>(
            (Framework.MediaLibrary.Entities entities, long driveKey, string folderName) =>
                entities.Folder.Where(folder => folder.FKDrive == driveKey).Where(folder => folder.FolderName == folderName));

        /// <summary>
        /// Handles one file per call. When no files are left, the remaining buffer is flushed with
        /// a forced save and the import ends. Otherwise the file is pre-filtered, its metadata is
        /// read and it is buffered; a full buffer goes to UpdateMediaLibrary without a forced save.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void ProcessFiles()
        {
            // For WPD devices both branches set the batch size to 128.
            if (this.saveCount < 3 && this.isWPDDevice)
            {
                this.UpdateDatabaseChunkSize = 128;
            }
            else if (this.saveCount >= 3 && this.isWPDDevice)
            {
                this.UpdateDatabaseChunkSize = 128;
            }

            if (this.scannedFilesEnumerator.MoveNext() == false)
            {
                this.UpdateMediaLibrary(this.filesReadyForUpdate, true);
                this.activeSubtask = null;
                this.saveCount++;
                return;
            }

            FileScanInfo fileInfo = this.scannedFilesEnumerator.Current;

            // Rejected files are skipped without reading metadata; the call still counts as one
            // step.
            if (ShallAddFileGuess(fileInfo.FileInfo, this.settings, this.indexedFolder) == false)
            {
                return;
            }

            MetadataProvider metadata = null;
            try
            {
                // For files whose URI begins with "wpd" the thumbnail is also fetched here, in the
                // same try as the metadata.
                metadata = fileInfo.GetMetadata();

                if (fileInfo.FileInfo != null && fileInfo.FileInfo.Uri!=null && fileInfo.FileInfo.Uri.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
                    fileInfo.GetThumbnail();
                    
            }
            catch (Exception e)
            {
                // If GetMetadata throws, metadata stays null and the file is not buffered.
                MHStackTrace.Instance.Trace(e);
            }
            if (metadata != null && filesReadyForUpdate != null)
            {
                this.filesReadyForUpdate.Add(fileInfo);
                // With the default size of 200, the 200th buffered file triggers an update; the
                // next file starts a fresh list.
                if (this.filesReadyForUpdate.Count >= this.UpdateDatabaseChunkSize)
                {
                    this.UpdateMediaLibrary(this.filesReadyForUpdate, false);
                    this.filesReadyForUpdate = new List<FileScanInfo>(this.UpdateDatabaseChunkSize);
                    this.saveCount++;
                }
            }
            else if (fileInfo.IsOffline)
            {
                this.activeSubtask = null;
            }
        }

        /// <summary>
        /// Quick check done before reading metadata: the media kind guessed from the extension must
        /// be one the indexed folder scans, and, when settings are given, the file length must not
        /// be too small for that kind. A null fileInfo throws ArgumentNullException.
        /// </summary>
        public static bool ShallAddFileGuess(IFileInfo fileInfo, FileScannerSettings settings,
                                             Ellemex.Framework.MediaLibrary.FolderManagement.IIndexedFolder indexedFolder)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException("fileInfo");
            }
            bool addToScanner = true;

            var mediaKind = FileExtensions.GuessMediaKindByExtension(fileInfo.Extension);

            if (!indexedFolder.ScannedMediaKinds.Contains(mediaKind))
            {
                addToScanner = false;
            }
            // filter by file size, file is not added to library if too small
            // folder is added if some files are added to library within that folder
            else if (settings != null && settings.IsTooSmall(fileInfo.Length, mediaKind))
            {
                addToScanner = false;
            }
            return addToScanner;
        }

        /// <summary>
        /// Check done with metadata, where the first failing test rejects the file: too small per
        /// settings, protected content, file not existing, or media kind not scanned by the folder.
        /// A null settings or indexedFolder skips its test, and an unknown protection state counts
        /// as unprotected.
        /// </summary>
        public static bool ShallAddFile(bool isFileExisting, MetadataProvider metadata, FileScannerSettings settings,
                                        Ellemex.Framework.MediaLibrary.FolderManagement.IIndexedFolder indexedFolder)
        {
            bool addToLibrary = true;
            // filter by file size, file is not added to library if too small
            // folder is added if some files are added to library within that folder
            if (settings != null && settings.IsTooSmall(metadata))
            {
                addToLibrary = false;
            }
                // file contains protection, no sense in adding it to library
                // but folder must probably be added to library
            else if (metadata.IsProtectedContent.HasValue && metadata.IsProtectedContent.Value)
            {
                addToLibrary = false;
            }
            // audio/video/picture content must be existing
            else if (!isFileExisting)
            {
                addToLibrary = false;
            }
            else if (indexedFolder != null && !indexedFolder.ScannedMediaKinds.Contains(metadata.MediaKind))
            {
                addToLibrary = false;
            }
            return addToLibrary;
        }

        /// <summary>
        /// Writes one batch to the library inside a single Invoke. Files without a row that pass
        /// ShallAddFile get a new File row under their owner's folder; files with a row get a
        /// source update with the new metadata. Counters and the progress event follow, then a save
        /// when enough files have changed or needSave is set. New files on local drives are then
        /// tagged. An empty or null list does nothing, so the final flush of an empty buffer
        /// neither saves nor counts.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void UpdateMediaLibrary(IList<FileScanInfo> filesToProcess, bool needSave)
        {
            if (filesToProcess == null || filesToProcess.Any() == false)
            {
                return;
            }

            IList<FileScanInfo> addedFiles = new List<FileScanInfo>();
            this.libraryAdapter.Invoke((mediaLibrary) =>
            {

                // Read once per batch; it decides whether new files are tagged and whether the
                // progress event is raised.
                bool isLocalDrive = this.driveEntity.IsLocalDrive;

                foreach (FileScanInfo fileInfo in filesToProcess)
                {
                    // Null entries and entries whose metadata is null are skipped, but they still
                    // count toward the batch totals below.
                    if (fileInfo == null)
                    {
                        continue;
                    }

                    Framework.MediaLibrary.File fileEntity = fileInfo.FileEntity;
                    MetadataProvider metadata = fileInfo.GetMetadata();
                    if (metadata == null)
                    {
                        continue;
                    }

                    if (fileEntity == null)
                    {
                        if (fileInfo.FileInfo != null && ShallAddFile(fileInfo.FileInfo.Exists, metadata, this.settings, this.indexedFolder))
                        {
                            // Only file-scheme URIs of video or audio kind take part in the
                            // unsupported-audio check below.
                            if (fileInfo.FileInfo.Uri.IsFile)
                            {
                                if (metadata.MediaKind == MediaKind.Video || metadata.MediaKind == MediaKind.Audio)
                                {
                                    if (!metadata.AudioStreams.IsNullOrEmpty())
                                    {
                                        //hda or raw pcm audio, show scanned files may not be supported
                                        if (metadata.AudioStreams.All(item => item.Contains("HDA") || string.Compare(item, "UNKNOWN", StringComparison.OrdinalIgnoreCase) == 0))
                                            FileScannerTask.HasUnsupportedFiles = true;
                                    }
                                }
                            }
                            IFileInfo fileInfoPart = fileInfo.FileInfo;
                            DirectoryScanInfo owner = fileInfo.Owner;
                            // A new row is created only when the owner directory has both a folder
                            // row and directory info; the localized folder name comes from the
                            // file system for the owner's URI.
                            if (owner != null && owner.FolderEntity != null && owner.DirectoryInfo != null)
                            {
                                Framework.MediaLibrary.Folder folder = owner.FolderEntity;
                                string fileName = LibraryPathHelper.GetFileNamePart(fileInfoPart.Uri);
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    string fileExtension = LibraryPathHelper.GetExtensionPart(fileInfoPart.Uri);
                                    fileEntity = Framework.MediaLibrary.File.CreateFile(0, folder.PKFolder, fileName, fileExtension, fileInfoPart.Length,
                                        fileInfoPart.LastWriteTimeUtc, fileInfoPart.CreationTimeUtc, metadata.MediaKind.ToString(), this.fileSystem.GetLocalizedFolderName(owner.DirectoryInfo.Uri), Guid.NewGuid().ToString(), DateTime.UtcNow);
                                    fileEntity.Folder = folder;
                                    fileEntity.Title = fileName;
                                    fileEntity.ThumbnailState = fileInfo.ThumbnailState;
                                    mediaLibrary.Entities.AddToFile(fileEntity);
                                    fileInfo.FileEntity = fileEntity;
                                    if (isLocalDrive)
                                    {
                                        addedFiles.Add(fileInfo);
                                    }
                                }

                                // Inside this branch fileEntity is only non-null when it was just
                                // created above, so the metadata goes to the new row.
                                if (fileEntity != null)
                                {
                                    fileEntity.UpdateMetadataFrom(metadata);
                                }

                            }
                        }
                    }
                    else if (fileEntity.IsSourceUpdating == false && fileEntity.Folder != null && fileEntity.Folder.Drive != null)
                    {
                        try
                        {
                            // The object id is computed from the row, its folder's media object
                            // folder id and whether the drive is local, before the update starts.
                            MediaObjectId fileMediaObjectId = Framework.MediaLibrary.File.GetMediaObjectId(fileEntity, fileEntity.Folder.MediaObjectFolderId, fileEntity.Folder.Drive.IsLocalDrive);
                            fileEntity.SourceUpdating();
                            fileEntity.SourceUpdated(mediaLibrary, SourceUpdatedOptions.None, fileMediaObjectId, metadata);

                            //fix a bug in smm, since it does not rescan the audio file after it adds the file
                            if (fileEntity.MediaKind == MediaKind.Audio && fileEntity.ThumbnailState == Framework.MediaLibrary.ThumbnailState.Undefined && fileInfo != null && fileInfo.FileInfo != null)
                            {
                                // The only key requested is the custom "GracenoteCover" property;
                                // if the returned general metadata holds it, the audio row's
                                // thumbnail state becomes FileContained.
                                var keys = new List<IPropertyKey>();
                                keys.Add(PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));

                                var mediaPath = new MediaPath(fileInfo.FileInfo.Uri, false);

                                
                                    var objectMetadata = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, keys,
                        fileEntity.FileModificationTime.ToUniversalTime(), GmdsUpdate.None);
                                    if (objectMetadata!=null && objectMetadata.GeneralMetadata!=null && objectMetadata.GeneralMetadata.HasProperty(keys[0]))
                                    {
                                        fileEntity.ThumbnailState = Ellemex.Framework.MediaLibrary.ThumbnailState.FileContained;
                                    }
                                
                            
                            }

                            // Every existing row that completes this update is marked as not
                            // backed up.
                            fileEntity.IsFileBackedUp = false;
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }
                    }
                }
                // Both counters grow by the full batch size, including entries skipped above.
                changedFileCount += filesToProcess.Count;
                FileScannerTask.ProcessedCount += filesToProcess.Count;
                if (!isLocalDrive)
                {
                    if (FileScannerProgressChanged != null)
                    {
                        FileScannerProgressChanged.Invoke(this, new EventArgs());
                    }
                }
                   
                // The non-short-circuit | evaluates both sides, neither of which has side effects.
                // Example: with a batch size of 200 and a full batch of 200, changedFileCount
                // reaches 200 and a save follows.
                if (changedFileCount >= UpdateDatabaseChunkSize | needSave)
                    {
                        changedFileCount = 0;
                        try
                        {
                            mediaLibrary.Save(true);
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }
                    }

                // Tagging needs the new rows saved: if the save above was skipped,
                // changedFileCount is still non-zero, so a save is made first.
                if (!addedFiles.IsNullOrEmpty())
                {
                    if (changedFileCount != 0)
                    {
                        try
                        {
                            mediaLibrary.Save(true);
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }
                        changedFileCount = 0;
                    }
                    // Each added file is paired with its metadata, read again through GetMetadata,
                    // before tagging.
                    var filesToTag = addedFiles.Where(item => item != null)
                    .Select(item => new KeyValuePair<Framework.MediaLibrary.File, MetadataProvider>(item.FileEntity, item.GetMetadata()));

                    mediaLibrary.AddTagsToFiles(filesToTag);
                }
                }, DispatcherPriority.Normal);

        }

        /// <summary>
        /// Lazily yields every file of each directory in list order, files in their own order; it
        /// does no filtering, so ProcessFiles applies the checks.
        /// </summary>
        IEnumerable<FileScanInfo> GetFileItems(IList<DirectoryScanInfo> directoryItemsToProcess)
        {
            foreach (DirectoryScanInfo directoryScanInfo in directoryItemsToProcess)
            {
                foreach (var fileScanInfo in directoryScanInfo.Files)
                {
                    yield return fileScanInfo;
                }
            }
            yield break;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases both enumerators and drops the buffer; buffered files not yet written are
        /// discarded. activeSubtask is not changed here.
        /// </summary>
        public void Dispose()
        {
            if (this.directoryEnumerator != null)
            {
                this.directoryEnumerator.Dispose();
                this.directoryEnumerator = null;
            }

            if (this.scannedFilesEnumerator != null)
            {
                this.scannedFilesEnumerator.Dispose();
                this.scannedFilesEnumerator = null;
            }

            this.filesReadyForUpdate = null;
        }

        #endregion

        /// <summary>
        /// Returns the name of the pending step's method, such as "ProcessFiles", or "?" once no
        /// step remains.
        /// </summary>
        public string DisplayInfo()
        {

            if (this.activeSubtask != null)
            {
                return this.activeSubtask.Method.Name;
            }
            return "?";
        }
    }

}
