/*
 * Brings the media library in line with a given list of changed files, in two steps run one chunk
 * per ProcessChunk call. LookupFiles reads the input 256 items at a time, hands directories to new
 * FileScannerTask instances, and keeps supported files that have no database record or whose size
 * or write time changed. Only after the whole input is read does ExtractMetaData read metadata 32
 * files at a time. It passes each batch to UpdateMediaLibrary, which adds new files and refreshes
 * known ones through the library adapter. activeSubTask holds the current step and becomes null
 * when the work ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.FolderManagement;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.MediaLibrary.Utils;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.FileScannerLib
{
  public class UpdateFilesTask : UpdateTask
  {
    /// <summary>
    /// Items pulled from the input per LookupFiles call; 600 items take three lookup calls (256,
    /// 256, 88) plus one more that finds the input empty and moves to the next step.
    /// </summary>
    private const int lookupChunkSize = 256;
    /// <summary>
    /// Files given metadata and written to the library per ExtractMetaData call, each batch being
    /// one library Invoke.
    /// </summary>
    private const int updateChunkSize = 32;

    /// <summary>
    /// Step run by the next ProcessChunk: LookupFiles, then ExtractMetaData, then null once all
    /// work is done.
    /// </summary>
    private Action activeSubTask;
    private IEnumerator<FileUpdateInfo> processEnumerator;

    private readonly FileScannerSettings fileScannerSettings;
    /// <summary>
    /// Files kept by LookupFiles across all its chunks. A local array of the same name inside
    /// LookupFiles shadows this field, hence this.filesToProcess there.
    /// </summary>
    private readonly List<FileUpdateInfo> filesToProcess = new List<FileUpdateInfo>();

    public UpdateFilesTask(
      LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files,
      FileScannerSettings fileScannerSettings)
      : base(libraryAdapter, fileSystem, drive, files)
    {
      if (fileScannerSettings == null)
      {
        throw new ArgumentNullException("fileScannerSettings");
      }

      this.fileScannerSettings = fileScannerSettings;

      activeSubTask = LookupFiles;
    }

    /// <summary>
    /// Static, so shared by every instance; the code here only ever sets it to true, when a new
    /// audio or video file has audio streams that are all HDA or unknown.
    /// </summary>
    public static bool HasUnsupportedFiles { get; set; }

    /// <summary>
    /// Runs the current step once and reports true; returns false only after a step has set
    /// activeSubTask to null.
    /// </summary>
    protected override bool ProcessChunk()
    {
      if (activeSubTask != null)
      {
        activeSubTask();
        return true;
      }

      return false;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void LookupFiles()
    {
      // Pulls the next chunk from the enumerator set up by UpdateTask; an empty result means the
      // input is used up.
      IList<FileUpdateInfo> currentEnumeratedFiles = FileUpdateInfoEnumerator.Take(lookupChunkSize);

      if (currentEnumeratedFiles.Any())
      {
        // Start new (Drive) Scan tasks for all folders detected in filesToProcess
        FileUpdateInfo[] folderToProcess = currentEnumeratedFiles.Where(item => FileSystem.DirectoryExists(item.FileUri)).ToArray();

        foreach (var file in folderToProcess)
        {
          // Each directory in the list is handed to a full FileScannerTask on the owner instead of
          // being processed here.
          Owner.Add(new FileScannerTask(LibraryAdapter, Drive, file.FileUri, FileSystem, fileScannerSettings));
        }

        // Local array of the remaining entries whose local path passes IsSupported; entries that
        // fail it drop out without a trace.
        FileUpdateInfo[] filesToProcess = currentEnumeratedFiles.Except(folderToProcess).Where(file => file.FileUri.LocalPath.IsSupported()).ToArray();

        try
        {
          // Grouping by the folder part relative to the drive lets each folder be looked up once
          // per group.
          IEnumerable<IGrouping<string, FileUpdateInfo>> filesByFolder = filesToProcess.GroupBy(item => LibraryPathHelper.GetFolderNamePart(Drive.DriveName, FileSystem.GetDirectoryName(item.FileUri)));

          // Runs the database checks through the library adapter at Normal dispatcher priority; a
          // failure of the whole call is traced and drops this chunk.
          LibraryAdapter.Invoke(
            mediaLibrary =>
              {
                foreach (IGrouping<string, FileUpdateInfo> files in filesByFolder)
                {
                  // Null when the folder is not in the database; every readable file in that group
                  // is then kept with FileEntity left null, as a new file.
                  Folder folder = Drive.GetFolder(files.Key);

                  foreach (FileUpdateInfo file in files)
                  {
                    try
                    {
                      IFileInfo fileInfo = FileSystem.GetFileInfo(file.FileUri);

                      // A file whose info cannot be read now is skipped.
                      if (fileInfo == null)
                      {
                        continue;
                      }

                      if (folder != null)
                      {
                        // check, if the file is already contained in the database
                        Ellemex.Framework.MediaLibrary.File entity = folder.GetFile(file.FileUri);

                        if (entity != null)
                        {
                          // to avoid FOOBAR-3458, we won't process this file itself, but only the folder
                          if (entity.IsSourceUpdating)
                          {
                            continue;
                          }

                          // FOOBAR-3470: If filesize or lastmodified differ, the file needs to be re-read
                          if ((entity.FileSize == fileInfo.Length) && (entity.FileModificationTime.AreEqual(fileInfo.LastWriteTimeUtc, true)))
                          {
                            // the file was already scanned, go on
                            continue;
                          }

                          // These links are set because UpdateFile later reads
                          // file.Folder.MediaObjectFolderId and file.Folder.Drive.IsLocalDrive for
                          // this entity.
                          folder.Drive = Drive;
                          entity.Folder = folder;
                          // A non-null FileEntity marks the entry as an update of a known file
                          // rather than a new one.
                          file.FileEntity = entity;
                        }
                      }

                      // Adds to the field, not to the local array above.
                      this.filesToProcess.Add(file);
                    }
                    catch (Exception e)
                    {
                      // ignore this file
                      MHStackTrace.Instance.Trace(e);
                    }
                  }
                }
              },
              DispatcherPriority.Normal);
        }
        catch (Exception e)
        {
          // ignore this files
          MHStackTrace.Instance.Trace(e);
        }
      }
      else
      {
        // Here filesToProcess is the field, since the local array exists only in the other branch.
        if (filesToProcess.Any())
        {
          // This enumerator is disposed by ExtractMetaData when it runs dry, or by Dispose if the
          // task ends first.
          processEnumerator = filesToProcess.GetEnumerator();
          activeSubTask = ExtractMetaData;
        }
        else
        {
          // Nothing to update, so the next ProcessChunk returns false.
          activeSubTask = null;
        }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void ExtractMetaData()
    {
      IList<FileUpdateInfo> newFilesEnumerated = processEnumerator.Take(updateChunkSize);

      if (newFilesEnumerated.Any())
      {
        foreach (FileUpdateInfo fileUpdateInfo in newFilesEnumerated)
        {
          try
          {
            // An exception here skips only this file, which then keeps a null Metadata.
            MetadataProvider metadata = MetadataProvider.Create(fileUpdateInfo.FileUri, true, false, null);

            // MediaKind.None: invalid metadata
            if (metadata.MediaKind != MediaKind.None)
              fileUpdateInfo.Metadata = metadata;
          }
          catch (Exception e)
          {
            // ignore this file
            MHStackTrace.Instance.Trace(e);
          }
        }

        // Force update on GMDS
        MetadataProvider.ForceGmdsUpdate(LibraryAdapter);

        // Only files with valid metadata reach the library; a file whose MediaKind came back None
        // keeps Metadata null and is neither added nor updated.
        UpdateMediaLibrary(newFilesEnumerated.Where(file => file.Metadata != null));
      }
      else
      {
        // Ends the task; the enumerator is set null so Dispose does not release it a second time.
        processEnumerator.Dispose();
        processEnumerator = null;
        
        activeSubTask = null;
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void UpdateMediaLibrary(IEnumerable<FileUpdateInfo> fileUpdateInfos)
    {
      LibraryAdapter.Invoke(mediaLibrary =>
      {
        // Nothing is written to a read-only library, and the batch is dropped.
        if (mediaLibrary.IsReadOnly)
        {
          return;
        }

        // New files are those with no database entity that ShallAddFile accepts. The query is
        // deferred, so both counts and the grouping below each run this filter again.
        IEnumerable<FileUpdateInfo> newFiles = fileUpdateInfos.Where(item => item.FileEntity == null && FileScannerProcessDirectories.ShallAddFile(true, item.Metadata, fileScannerSettings, null));

        // no more duplicated filesNew after Runtime Scan
        int before = newFiles.Count();
        // Drops entries with the same absolute URI, keeping the first; two entries for one file
        // give before 2 and after 1, which is logged.
        newFiles = newFiles.Distinct(NewFilesComparer.Instance());
        int after = newFiles.Count();
        if (after != before)
        {
          Logger.Debug("Removed duplicated newFiles in UpdateFilesTask.");
        }

        try
        {
          IEnumerable<IGrouping<string, FileUpdateInfo>> filesByFolder = newFiles.GroupBy(item => LibraryPathHelper.GetFolderNamePart(Drive.DriveName, FileSystem.GetDirectoryName(item.FileUri)));
          List<KeyValuePair<Ellemex.Framework.MediaLibrary.File, MetadataProvider>> newFilesWithStreamInfo = new List<KeyValuePair<Framework.MediaLibrary.File, MetadataProvider>>();
          
          foreach (IGrouping<string, FileUpdateInfo> files in filesByFolder)
          {
            var windowsPath = MediaPath.NormalizeWindowsPath(files.Key, true);
            var mediaPath = new MediaPath(Drive.Volume, windowsPath, false);
            // The watched folder for the group's path decides which media kinds may be added
            // there.
            IIndexedFolder indexedFolder = mediaLibrary.TryGetWatchedFolder(mediaPath, Drive);

            // Supplies the folder whose PKFolder AddFile stores in each new record.
            Folder folder = mediaLibrary.ForceFolder(Drive, files.Key);

            foreach (FileUpdateInfo file in files)
            {
              // need to check, wether the managed folder allows the found media kind type:
              // if not, then it will NOT be added
              if (indexedFolder.ScannedMediaKinds.Contains(file.Metadata.MediaKind))
              {
                // Hack, if no known Splitter found up to now
                if (file.FileUri.IsFile && (file.Metadata.MediaKind == MediaKind.Video || file.Metadata.MediaKind == MediaKind.Audio))
                {
                  if (!file.Metadata.AudioStreams.IsNullOrEmpty())
                  {
                    // Sets the flag only if every stream matches: streams "xHDAx" and "unknown"
                    // set it, while "xHDAx" plus any other name do not. The HDA test is
                    // case-sensitive, the UNKNOWN test is not.
                    if (file.Metadata.AudioStreams.All(item => item.Contains("HDA") || String.Compare(item, "UNKNOWN", StringComparison.OrdinalIgnoreCase) == 0))
                    {
                      HasUnsupportedFiles = true;
                    }
                  }
                }

                // AddFile returns null when the file can no longer be read; only created entities
                // get tags below.
                Ellemex.Framework.MediaLibrary.File media = AddFile(mediaLibrary, folder, file);

                if (media != null)
                {
                  newFilesWithStreamInfo.Add(new KeyValuePair<Framework.MediaLibrary.File, MetadataProvider>(media, file.Metadata));
                }
              }
            }
          }

          // Known files from the same batch are updated without the ShallAddFile and media kind
          // checks that new files pass through.
          foreach (FileUpdateInfo file in fileUpdateInfos.Where(item => item.FileEntity != null))
          {
            UpdateFile(mediaLibrary, file);
          }

          // New and updated entities are saved together; an exception before this line loses the
          // whole batch, since the catch only traces it.
          mediaLibrary.Save(true);

          if (newFilesWithStreamInfo.Any())
          {
            // Tags for new files are added after the save, each file paired with the metadata it
            // was read from.
            mediaLibrary.AddTagsToFiles(newFilesWithStreamInfo);
          }
        }
        catch (Exception e)
        {
          // ignore this files
          MHStackTrace.Instance.Trace(e);
        }
      },
      DispatcherPriority.Normal);
    }

    /// <summary>
    /// Compares entries by absolute URI string only, so two FileUpdateInfo objects for the same
    /// file count as equal whatever their other fields hold.
    /// </summary>
    private class NewFilesComparer : IEqualityComparer<FileUpdateInfo>
    {
      static NewFilesComparer instance;

      /// <summary>
      /// Creates the shared instance on first use and returns that same instance afterwards.
      /// </summary>
      public static NewFilesComparer Instance()
      {
        if (instance == null)
        {
          instance = new NewFilesComparer();
        }
        return instance;
      }

      #region IEqualityComparer<NewFile> Members

      public bool Equals(FileUpdateInfo x, FileUpdateInfo y)
      {
        if (ReferenceEquals(x, y))
          return true;

        if (x == null || y == null)
          return false;

        return x.FileUri.AbsoluteUri == y.FileUri.AbsoluteUri;
      }

      public int GetHashCode(FileUpdateInfo x)
      {
        if (x == null)
          return 0;

        if (x.FileUri.AbsoluteUri == null)
          return 0;

        // Hashes the same string that Equals compares, so equal entries land in one bucket.
        return x.FileUri.AbsoluteUri.GetHashCode();
      }
      #endregion
    }

    private Ellemex.Framework.MediaLibrary.File AddFile(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary, Folder folder, FileUpdateInfo fileUpdateInfo)
    {
      // Reads the file again inside the library call, so a file gone since lookup is not added.
      IFileInfo fileInfo = FileSystem.GetFileInfo(fileUpdateInfo.FileUri);

      if (fileInfo == null)
      {
        return null;
      }

      Uri directory = FileSystem.GetDirectoryName(fileInfo.Uri);

      string fileName = LibraryPathHelper.GetFileNamePart(fileUpdateInfo.FileUri);
      string extension = LibraryPathHelper.GetExtensionPart(fileUpdateInfo.FileUri);

      // Size comes from the metadata, while the write and creation times come from the file
      // system; the record also gets a new GUID and the current UTC time.
      Ellemex.Framework.MediaLibrary.File file = Ellemex.Framework.MediaLibrary.File.CreateFile(
        0,
        folder.PKFolder,
        fileName,
        extension,
        fileUpdateInfo.Metadata.FileSize,
        fileInfo.LastWriteTimeUtc,
        fileInfo.CreationTimeUtc,
        fileUpdateInfo.Metadata.MediaKind.ToString(),
        FileSystem.GetLocalizedFolderName(directory),
        Ellemex.Framework.MediaLibrary.MediaLibrary.GenerateGuid(),
        DateTime.UtcNow);

      file.ThumbnailState = ThumbnailState.None;
      file.UpdateMetadataFrom(fileUpdateInfo.Metadata);

      // The entity is only attached here; UpdateMediaLibrary saves it.
      mediaLibrary.Entities.AddToFile(file);

      return file;
    }

    private void UpdateFile(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary, FileUpdateInfo fileUpdateInfo)
    {
      // A known file that cannot be read now is left untouched.
      if (FileSystem.GetFileInfo(fileUpdateInfo.FileUri) == null)
      {
        return;
      }

      Ellemex.Framework.MediaLibrary.File file = fileUpdateInfo.FileEntity;
      // Resetting the thumbnail state here means any other ThumbnailState seen below was set by
      // the source update calls.
      file.ThumbnailState = ThumbnailState.None;
      file.IsFileBackedUp = false;

      // A file already marked as updating skips the source update and the cover check.
      if (!file.IsSourceUpdating)
      {
        // The ID is built from the folder and drive linked to the entity in LookupFiles.
        MediaObjectId newMediaObjectId = Ellemex.Framework.MediaLibrary.File.GetMediaObjectId(file, file.Folder.MediaObjectFolderId, file.Folder.Drive.IsLocalDrive);

        // SourceUpdating is called before SourceUpdated, and the new ID is passed to
        // SourceUpdated.
        file.SourceUpdating();
        file.SourceUpdated(mediaLibrary, SourceUpdatedOptions.None, newMediaObjectId, null);

        // FOOBAR-2179: if the video has no audio stream maybe it is a picture or an audiobook; a picture
        // after conversion has no audio stream too, so always scan the thumbnail of a video that has no
        // audio stream at the time.
        // FOOBAR-5646: this behaviour did lead to a massive load of Hydra Jobs when a library is scanned,
        // so we need to detect scans and only set the ThumbNailState in that case (casue the others are 
        // detected during scan).

        // ignore priority videos at the time
        if (file.MediaKind == MediaKind.Video)
        {
          // Only a video whose thumbnail state became SchedulePriority during the calls above is
          // checked for an internet cover.
          if (file.ThumbnailState == ThumbnailState.SchedulePriority && fileUpdateInfo != null)
          {
            IList<IPropertyKey> propertyKeys = new List<IPropertyKey>();
            propertyKeys.Add(PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));
            MediaPath mediaPath = new MediaPath(fileUpdateInfo.FileUri, false);
            // Asks only for the GracenoteCover key, at the file's modification time in UTC, with
            // GmdsUpdate.UpdateOnly.
            IObjectMetadata objectMetadata = GlobalMetadataProvider.GetMetadata(mediaPath, propertyKeys, file.FileModificationTime.ToUniversalTime(), GmdsUpdate.UpdateOnly);

            if (objectMetadata != null && objectMetadata.GeneralMetadata != null && objectMetadata.GeneralMetadata.HasProperty(propertyKeys[0]))
            {
              // If we hit a cover image delivered by the internet scanner
              // set the song to be thumbnail scanned so the false name match will be changed.
              file.ThumbnailState = ThumbnailState.ScannedInternet;
            }
          }
        }
      }

      // write the tags
      // FOOBAR-1576: fitalic meta data moved to the MDI stuff and therefore a bit complicated now
      if (file.MediaKind == MediaKind.Photo || file.MediaKind == MediaKind.Audio)
      {
        // Tags from the new metadata are written only for photos and audio.
        Tag.UpdateOneFileTag(mediaLibrary, file, fileUpdateInfo.Metadata.Tags);
      }

      // reset the ErrorState if filled
      if (file.ErrorState != 0)
      {
        // A file that had an error state is unhidden, and the error is reset to 0.
        if (file.IsHidden.Value)
        {
          file.IsHidden = false;
        }

        file.ErrorState = 0;
      }
    }

    public override string ToString()
    {
      // Shows the running step, such as the base text followed by [ExtractMetaData], or [?] once
      // finished.
      return String.Format(CultureInfo.InvariantCulture, "{0} [{1}]", base.ToString(), activeSubTask != null ? activeSubTask.Method.Name : "?");
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      // Releases the metadata enumerator if the task is disposed before ExtractMetaData has run it
      // dry.
      if (processEnumerator != null)
      {
        processEnumerator.Dispose();
        processEnumerator = null;
      }
    }
  }
}
