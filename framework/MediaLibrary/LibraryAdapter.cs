/*
 * Wraps one MediaLibrary opened from a library folder and serializes all access to it through a
 * single lock. Synchronous calls run on the caller's thread under that lock. BeginInvoke queues
 * the same call as a one-chunk task on the adapter's TaskScheduler. The constructor also registers
 * each known folder with the object id mapper, so ids of files under those folders can be turned
 * back into paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Opens the media library of a folder and gives exclusive access to it, and runs its tasks.
    /// </summary>
    public class LibraryAdapter
    {
        private readonly object sync = new object();
        private readonly MediaLibrary mediaLibrary;
        private readonly string storageFolder;

        public LibraryAdapter(string libraryFolder)
        {
            mediaLibrary = new MediaLibrary(libraryFolder);
            storageFolder = Path.Combine(libraryFolder, "Storage");
            TaskScheduler = new TaskScheduler();
            // Thumbnails go to a Thumbnails folder inside the library folder, beside Storage.
            MediaLibrary.GlobalThumbnailProvider = new ThumbnailProvider(Path.Combine(libraryFolder, "Thumbnails"));
            foreach (var folder in mediaLibrary.Entities.Folder)
            {
                // Called for its side effect: GetObjectId records the folder's id against its
                // path, so GetPath can resolve ids of files in stored folders. The returned id is
                // discarded.
                MediaLibrary.ObjectIdPathMapper.GetObjectId(MediaPath.CreateFromWindowsPath(folder.Drive.Volume, folder.FolderName, true));
            }
        }

        public TaskScheduler TaskScheduler { get; private set; }

        public SupportedFeatures SupportedFeatures
        {
            get { return Invoke(library => library.SupportedFeatures, DispatcherPriority.Normal); }
        }

        /// <summary>
        /// The folders where the library keeps files named by the Guid of a file row.
        /// </summary>
        public IEnumerable<string> AllFileStorageFolders
        {
            get { return new[] { storageFolder }; }
        }

        public void Invoke(Action<MediaLibrary> action, DispatcherPriority priority)
        {
            // C# locks are reentrant, so an action that calls Invoke again on the same thread does
            // not block itself.
            lock (sync)
            {
                action(mediaLibrary);
            }
        }

        public TResult Invoke<TResult>(Func<MediaLibrary, TResult> function, DispatcherPriority priority)
        {
            lock (sync)
            {
                return function(mediaLibrary);
            }
        }

        /// <summary>
        /// Queues the action to the library's task scheduler.
        /// </summary>
        public void BeginInvoke(Action<MediaLibrary> action)
        {
            // The task goes through Invoke, so it takes the same lock as direct calls.
            TaskScheduler.Add(new InvokeTask(this, action));
        }

        /// <summary>
        /// Where the library itself kept a thumbnail of the file with this Guid.
        /// </summary>
        public string GetThumbnailPath(string guid, ThumbnailSize thumbnailSize)
        {
            // For example ThumbnailSize.Small, whose value is 128, gives "<guid>_128.jpg" in the
            // Storage folder; Size128 gives the same name.
            return Path.Combine(storageFolder, guid + "_" + (int)thumbnailSize + ".jpg");
        }

        public static bool IsNamePlainInDatabase(SupportedFeatures supportedFeatures)
        {
            return (supportedFeatures & SupportedFeatures.PlainNames) != 0;
        }

        private sealed class InvokeTask : Task
        {
            private readonly LibraryAdapter libraryAdapter;
            private readonly Action<MediaLibrary> action;

            public InvokeTask(LibraryAdapter libraryAdapter, Action<MediaLibrary> action)
                : base(TaskPriority.Highest)
            {
                this.libraryAdapter = libraryAdapter;
                this.action = action;
            }

            protected override bool ProcessChunk()
            {
                libraryAdapter.Invoke(action, DispatcherPriority.Normal);
                // Returning false ends the task after this one chunk, so each queued action runs
                // once.
                return false;
            }
        }
    }
}
