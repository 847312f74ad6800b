/*
 * Scans a root folder on a drive step by step, doing one small unit of work per ProcessChunk call
 * and bringing the media library in line with what it finds. activeSubtask holds the current step.
 * ScanFolders reads one directory per call and buffers its supported, visible files. Once more
 * than 500 files or 25 directories are buffered, or the directories run out,
 * ProcessScannedDirectories runs a FileScannerProcessDirectories subtask chunk by chunk on that
 * batch and then returns to scanning. After the last batch, RemoveDeletedFolders deletes library
 * folders under the root that this scan did not record. The next call then forces a metadata
 * update and logs the timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.FolderManagement;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    public class FileScannerTask : ScanningTask
    {
        /// <summary>
        /// Both thresholds use a strict greater-than, so a batch is handed over at 501 files or 26
        /// directories.
        /// </summary>
        private const int ProcessFileThreshold = 500;
        private const int ProcessDirectoryThreshold = 25;

        /// <summary>
        /// These static lists are shared by every scanner instance. Whitelist entries are resolved
        /// against RootFolder in OnTaskStarted, and both lists are matched as case-insensitive name
        /// prefixes in ScanFolders.
        /// </summary>
        private static IList<string> blacklist = new List<string>();
        private static IList<string> whitelist = new List<string>();

        /// <summary>
        /// Returns the live blacklist object, so entries callers add affect every later scan.
        /// </summary>
        public static IList<string> Backlist
        {
            get { return blacklist; }
        }

        public static IList<string> Whitelist
        {
            get { return whitelist; }
        }

        private readonly FileScannerSettings settings;
        /// <summary>
        /// The step the next ProcessChunk call runs; null means scanning and cleanup are finished.
        /// </summary>
        private System.Action activeSubtask;
        /// <summary>
        /// Built in OnTaskStarted; on non-local, non-"wpd" roots it contains a null marker between
        /// the whitelisted directories and the rest.
        /// </summary>
        private IEnumerator<IDirectoryInfo> directoryScanEnumerator;
        /// <summary>
        /// Files buffered in scannedDirectories since the last batch was processed; reset to 0
        /// after each batch.
        /// </summary>
        private int numberOfFilesToProcess;
        private FileScannerProcessDirectories processDirectoriesSubTask;
        /// <summary>
        /// Set on the first end of enumeration so the final batch is processed; the second end then
        /// triggers RemoveDeletedFolders.
        /// </summary>
        private bool isEndOfScanning;
        private IIndexedFolder indexedFolder;
        private IFileSystem fileSystem;

        [SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void GetIndexedFolder ()
        {
            LibraryAdapter.Invoke ( ml =>
                                            {
                                                try
                                                {
                                                    string containingFolder = LibraryPathHelper.GetFolderNamePart (this.RootFolder);
                                                    var mediaPath = Ellemex.Framework.SmmBasics.MediaPath.CreateFromWindowsPath(this.Drive.Volume, containingFolder, true);
                                                    this.indexedFolder = ml.TryGetWatchedFolder(mediaPath, Drive);
                                                }
                                                catch (Exception ex)
                                                {
                                                    MHStackTrace.Instance.Trace(ex);
                                                }
                                            }, DispatcherPriority.Normal );
        }

        /// <summary>
        /// Directories buffered for the next batch.
        /// </summary>
        private List<DirectoryScanInfo> scannedDirectories = new List<DirectoryScanInfo>();
        /// <summary>
        /// Names of folders that got a folder entity in any batch of this scan;
        /// RemoveDeletedFolders keeps only these.
        /// </summary>
        private HashSet<string> allScannedFolderNames = new HashSet<string>();
        private Stopwatch scanFolderWatcher = new Stopwatch();
        private Stopwatch metaDataWatcher = new Stopwatch();
        private Stopwatch indexingWatcher = new Stopwatch();

        /// <summary>
        /// Static, so subscribers hear progress from every scanner, with the raising task as
        /// sender.
        /// </summary>
        public static event EventHandler<EventArgs> FileScannerProgressChanged;

        [SuppressMessage ("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings")]
        [SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public FileScannerTask ( LibraryAdapter libraryAdapter, Drive drive, Uri rootFolder, IFileSystem fileSystem, FileScannerSettings settings )
            : base(TaskPriority.Low, libraryAdapter, fileSystem, drive)
        {
            Debug.Assert (drive != null, "Drive == null");

			if (drive == null)
			{
				throw new ArgumentNullException ("drive");
			}

            if (rootFolder == null)
            {
                throw new ArgumentNullException("rootFolder");
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException("fileSystem");
            }

            // If a step here throws, the exception is traced and activeSubtask may stay null, so
            // the first ProcessChunk goes straight to the final metadata update.
            try
            {
                this.isEndOfScanning = false;
				this.settings = settings;
                this.RootFolder = rootFolder;
                this.fileSystem = fileSystem;
                GetIndexedFolder();
                scanFolderWatcher.Start();
                scanFolderWatcher.Stop ();
                this.activeSubtask = this.ScanFolders;
            }
            catch ( Exception ex )
            {
                MHStackTrace.Instance.Trace ( ex );
            }
        }

		public System.Action ActiveSubtask
		{
			get
			{
				return activeSubtask;
			}

			set
			{
				activeSubtask = value;
			}
		}

		public Uri RootFolder
		{
			get;
			set;
		}

        public static bool HasUnsupportedFiles
        {
            get;
			set;
		}

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		protected override bool ProcessChunk()
		{
			try
			{
				if (activeSubtask != null)
				{
                    indexingWatcher.Start();
					this.activeSubtask();
                    indexingWatcher.Stop();
					return true;
                }
				else
				{
                    indexingWatcher.Start();
					Ellemex.Framework.MediaLibrary.MetadataProvider.ForceGmdsUpdate(this.LibraryAdapter);
                    indexingWatcher.Stop();
					Trace.TraceInformation("Index Drive {0} folder {1}: scanFolder - {2}ms, metaData - {3}ms, total - {4}ms.",
                        this.Drive != null ? this.Drive.DriveName : "<null>", this.RootFolder != null ? this.RootFolder.ToString() : "<null>",
                        scanFolderWatcher.ElapsedMilliseconds, metaDataWatcher.ElapsedMilliseconds, indexingWatcher.ElapsedMilliseconds);
					return false;
				}
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                return false;
            }
        }

        public static int ProcessedCount { get; set; }

        /// <summary>
        /// Forces the same metadata update as normal completion before the base abort.
        /// </summary>
        public override void Abort()
        {
            Ellemex.Framework.MediaLibrary.MetadataProvider.ForceGmdsUpdate(this.LibraryAdapter);
            base.Abort();
        }

        /// <summary>
        /// Removes the progress handler that OnTaskStarted added under the same non-local-drive
        /// condition.
        /// </summary>
        protected override void OnTaskCompleted()
        {
            base.OnTaskCompleted();
            if (Drive != null && !Drive.IsLocalDrive)
            {
                FileScannerProcessDirectories.FileScannerProgressChanged -= new EventHandler<EventArgs>(FileScannerProcessDirectories_FileScannerProgressChanged);
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings")]
        protected override void OnTaskStarted()
        {
            base.OnTaskStarted();

            // For non-local roots not starting with "wpd", directories under each existing
            // whitelist path come first, then a null marker, then all directories. Union drops
            // later duplicates by the default comparer. Local or "wpd" roots get no marker, so no
            // list filtering happens.
            var dirs = fileSystem.GetDirectoriesRecursive(RootFolder);
			if (!Drive.IsLocalDrive && !RootFolder.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
			{
                IEnumerable<IDirectoryInfo> whitelistFolders = new List<IDirectoryInfo>();
                foreach (var whitelistPath in whitelist)
                {
                    Uri whiteListDirUri = new Uri(RootFolder, whitelistPath);
                    if (fileSystem.DirectoryExists(whiteListDirUri))
                    {
                        whitelistFolders = whitelistFolders.Union(fileSystem.GetDirectoriesRecursive(whiteListDirUri));
                    }
                }

                directoryScanEnumerator = whitelistFolders.Union(new IDirectoryInfo[] { null }).Union(dirs).GetEnumerator();
            }
            else
            {
                directoryScanEnumerator = dirs.GetEnumerator();
            }

            if (Drive != null && !Drive.IsLocalDrive)
            {
                FileScannerProcessDirectories.FileScannerProgressChanged += new EventHandler<EventArgs>(FileScannerProcessDirectories_FileScannerProgressChanged);
                // ProcessedCount is static, so a new non-local scan resets the count shared by all
                // instances.
                ProcessedCount = 0;
            }
        }

        /// <summary>
        /// Re-raises progress from the processing subtask as this class's static event.
        /// </summary>
        private void FileScannerProcessDirectories_FileScannerProgressChanged(object sender, EventArgs e)
        {
            SendProcessEvent();
        }

        public void SendProcessEvent()
        {
            if (FileScannerProgressChanged != null)
            {
                FileScannerProgressChanged(this, new EventArgs());
            }
        }

		public override TaskId TaskId
		{
			get
			{
				return TaskId.ScanFileSystem;
			}
        }

        /// <summary>
        /// Set when the null marker is read; from then on, directories matching either list are
        /// skipped, since whitelisted ones were already scanned.
        /// </summary>
        private bool whitelistFinished = false;

        private void ScanFolders ()
        {
            if ( directoryScanEnumerator == null || IsAborted )
            {
                this.activeSubtask = null;
                return;
            }

            // The thresholds are checked before the next directory is read, so a full batch is
            // processed before scanning resumes.
            if ( this.numberOfFilesToProcess > FileScannerTask.ProcessFileThreshold || this.scannedDirectories.Count > FileScannerTask.ProcessDirectoryThreshold )
            {
                this.activeSubtask = this.ProcessScannedDirectories;
            }
            else if (this.directoryScanEnumerator.MoveNext() == false)
            {
                // The first end hands over the remaining batch, even if empty. The enumerator ends
                // again after that batch, and only then are deleted folders removed.
                if (this.isEndOfScanning == false)
                {
                    this.isEndOfScanning = true;
                    this.activeSubtask = this.ProcessScannedDirectories;
                }
                else
                {
                    RemoveDeletedFolders ();
                    this.activeSubtask = null;
                }
            }
            else
            {
                scanFolderWatcher.Start();
                var current = this.directoryScanEnumerator.Current;
                scanFolderWatcher.Stop();
                if (current == null)
                {
                    whitelistFinished = true;
                } 
                else
                {
                    if (whitelistFinished && !RootFolder.AbsoluteUri.StartsWith("wpd", StringComparison.OrdinalIgnoreCase))
                    {
                        var currentName = current.Name.TryUnescapeDataString();
                        // Matching uses the unescaped name as a case-insensitive prefix; for
                        // example, the entry "tmp" skips both "tmp" and "tmpfiles".
                        if (blacklist.Any(item => currentName.StartsWith(item, StringComparison.OrdinalIgnoreCase))
                            || whitelist.Any(item => currentName.StartsWith(item, StringComparison.OrdinalIgnoreCase)))
                        {
                            return;
                        }
                    }

                    // Directories with no qualifying files are still buffered, so they count
                    // toward the 25-directory threshold and can have their folder names recorded.
                    var files = (from file in current.GetFiles ()
                                 where !file.IsSystemOrHidden && file.Extension.IsSupported()
                                 select file).ToArray ();

                    this.scannedDirectories.Add(new DirectoryScanInfo(this.LibraryAdapter, current, files));
                    this.numberOfFilesToProcess += files.Length;
                }
            }
        }

        /// <summary>
        /// The first call only creates the subtask; each later call runs one chunk of it. When the
        /// subtask reports done, it is disposed, its folder names are recorded, the batch is
        /// cleared and scanning resumes.
        /// </summary>
        private void ProcessScannedDirectories()
        {
            if (processDirectoriesSubTask != null)
            {
                metaDataWatcher.Start();
                if (processDirectoriesSubTask.ProcessChunk() == false)
                {
                    metaDataWatcher.Stop();
                    processDirectoriesSubTask.Dispose();
                    processDirectoriesSubTask = null;
                    // Only directories that ended up with a folder entity and a name count as seen
                    // for RemoveDeletedFolders.
                    var scannedFolderNames = from directory in this.scannedDirectories where directory.FolderEntity != null && directory.FolderName != null
                                            select directory.FolderName;
                    allScannedFolderNames.UnionWith(scannedFolderNames);
                    this.scannedDirectories = new List<DirectoryScanInfo>();
                    this.numberOfFilesToProcess = 0;
                    this.activeSubtask = this.ScanFolders;
                }
                else
                {
                    metaDataWatcher.Stop();
                }
            }
            else
            {
                this.processDirectoriesSubTask = new FileScannerProcessDirectories(this.LibraryAdapter, this.indexedFolder, this.FileSystem, this.settings, this.scannedDirectories);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void RemoveDeletedFolders()
        {
            LibraryAdapter.Invoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary)
            {
                string folderName = string.Empty;
                try
                {
                    folderName = LibraryPathHelper.GetFolderNamePart(this.RootFolder);
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                    return;
                }

                var folders = string.IsNullOrEmpty(folderName) ? this.Drive.Folders.ToArray() : this.Drive.GetFoldersRecursive(folderName).ToArray();

                if (folders.Count() != allScannedFolderNames.Count)
                {
                    // Folders which does not exist anymore have to be deleted
                    var deleteFolders = from folderEntity in folders where !allScannedFolderNames.Contains(folderEntity.FolderName) select folderEntity;

                    foreach (var delFolder in deleteFolders)
                    {
                        Folder.DeleteFolder(mediaLibrary, delFolder);
                    }

                    try
                    {
                        mediaLibrary.Save (true);
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, then the enumerator and any unfinished subtask are
            // released.
            base.Dispose(disposing);

            if (disposing)
            {
                if (this.directoryScanEnumerator != null)
                {
                    this.directoryScanEnumerator.Dispose();
                    this.directoryScanEnumerator = null;
                }

                if (this.processDirectoriesSubTask != null)
                {
                    this.processDirectoriesSubTask.Dispose();
                    this.processDirectoriesSubTask = null;
                }
            }
        }

        public override string ToString ()
        {
            string info = "FileScannerTask: " + this.RootFolder;

            if ( this.activeSubtask != null )
            {
                info += string.Format ( CultureInfo.InvariantCulture, " {0}", this.activeSubtask.Method.Name );
            }

            if ( this.processDirectoriesSubTask != null )
            {
                info += string.Format ( CultureInfo.InvariantCulture, " [{0}]", this.processDirectoriesSubTask.DisplayInfo() );
            }

            return info;
        }
    }
}
