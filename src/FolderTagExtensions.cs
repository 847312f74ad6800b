/*
 * Marks image and video files below a newly set root folder for another folder-tag pass, and
 * starts and stops the tag parser tasks that do that work. CheckAffectedFolderTag runs its query
 * and update inside the local library's BeginInvoke callback, saves, and then calls
 * StartTagParserTask. StartTagParserTask records each task it creates in the shared activeTasks
 * list before scheduling it, and StopTagUpgrade locks the same list to find and abort tag upgrade
 * tasks.
 */
namespace Ellemex.FileScannerLib {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Collections.Generic;

    using Ellemex.Framework.MediaLibrary;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.Library.Extensions;
    using Ellemex.MediaLibrary;

    public static class FolderTagExtensions {
        /// <summary>
        /// Returns the live shared list, which is also the lock object; code that reads or changes
        /// it should lock it as the methods here do.
        /// </summary>
        public static ICollection<Task> ActiveTasks {
            get {
                return activeTasks;
            }
        }
        /// <summary>
        /// Lower-cased names of the two media kinds, compared with File.MediaKindString so that
        /// only image and video files are considered.
        /// </summary>
        public static IEnumerable<string> MediaKindStrings {
            get {
                yield return MediaKind.Image.ToString().ToLowerInvariant();
                yield return MediaKind.Video.ToString().ToLowerInvariant();
            }
        }

        private static List<Task> activeTasks = new List<Task>();

        public static void CheckAffectedFolderTag(Drive drive, Uri newRootFolder) {
            // If either argument is null the call does nothing.
            if(drive == null || newRootFolder == null) return;
            MediaLibraries.LocalLibrary.BeginInvoke(
                delegate(MediaLibrary mediaLibrary) {
                    string rootFolderPath = Ellemex.MediaLibrary.Extensions.GetFolderPathWithoutDrive(newRootFolder.LocalPath);
                    var allFilesQuery = from file in mediaLibrary.Entities.File
                                        where MediaKindStrings.Contains(file.MediaKindString)
                                        from folder in mediaLibrary.Entities.Folder
                                        where folder.PKFolder == file.FKFolder
                                        select new { file, folder };
                    // Keeps files on the given drive whose folder name starts with the root path
                    // and is strictly longer. The root folder itself is excluded, while any deeper
                    // folder, or a folder whose name merely begins with the same text, is
                    // included.
                    var fileInNewFolder = from item in allFilesQuery
                                          where item.folder.FKDrive == drive.PKDrive &&
                                          item.folder.FolderName.Length > rootFolderPath.Length &&
                                          item.folder.FolderName.StartsWith(rootFolderPath)
                                          select item.file;

                    var files = fileInNewFolder.Select(item => item.PKFile).ToList();

                    if (files.Any()) {
                        // Primary keys that also carry a user-tag record; the loop below leaves
                        // their folder-tag records untouched.
                        var allUserTags = mediaLibrary.Entities.FileTag2.Where(item => item.KeyType == (int)TagParserTaskType.UserTagParser).Select(itemInner => itemInner.PrimaryKey);

                        foreach (var itemToChange in mediaLibrary.Entities.FileTag2
                            .Where(item => item.KeyType == (int)TagParserTaskType.FolderTagParser && files.Contains(item.PrimaryKey))
                            .Where(item => !allUserTags.Contains(item.PrimaryKey))) {
                            itemToChange.IsFolderTagParsed = false;
                        }

                        mediaLibrary.Save(true);

                        StartTagParserTask(TagParserTaskType.FolderTagParser);
                    }
                });
            }

        public static Task StartTagParserTask(TagParserTaskType taskType) {
            Task contentTagParserTask = null;
            lock(ActiveTasks) {
                // At most three tasks can be recorded; with three or more already present the call
                // creates nothing and returns null.
                if(ActiveTasks.Count > 2) return null;
                switch(taskType) {
                case TagParserTaskType.FolderTagParser:
                    contentTagParserTask = new FolderTagParserTask();
                    break;
                case TagParserTaskType.TagUpgrade:
                    contentTagParserTask = new TagUpgradeTask();
                    break;
                case TagParserTaskType.UserTagParser:
                    contentTagParserTask = new UserTagParserTask();
                    break;
                }
                // A task type without a case leaves the variable null and adds nothing to the
                // list.
                if(contentTagParserTask != null) ActiveTasks.Add(contentTagParserTask);
            }
            // Scheduling happens outside the lock, after the list already holds the task.
            MediaLibraries.LocalLibrary.TaskScheduler.Add(contentTagParserTask);
            return contentTagParserTask;
        }

        public static void StopTagUpgrade() {
            lock(ActiveTasks) {
                // Only TagUpgradeTask entries are aborted; other parser tasks in the list are left
                // alone.
                foreach(var task in ActiveTasks) {
                    var tagUpgradeTask = task as TagUpgradeTask;
                    if(tagUpgradeTask != null) {
                        tagUpgradeTask.Abort();
                    }
                }
            }
        }
    }
}
