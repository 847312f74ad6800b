/*
 * Runs one command-line command against a media library folder. Main checks the arguments, sets
 * the global local library to a LibraryAdapter and takes a text snapshot of the store with List.
 * CreateTask turns the command and its options into a task; for check-folder-tags it does the work
 * at once and returns null instead. Main puts the task on the adapter's scheduler unless it
 * already has an owner, waits for the scheduler to go idle, saves, takes a second snapshot and
 * prints the difference, then a count for the commands that set one. Every read or write of the
 * store goes through library.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.MediaLibrary;

namespace Ellemex.Example
{
    /// <summary>
    /// Opens a media library, runs the task of a command on it and prints the rows that it changed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed on standard error with exit code 2, both for too few arguments and for any
        /// ArgumentException thrown by CreateTask.
        /// </summary>
        private const string Usage = "Usage: Example.exe LIBRARY_FOLDER COMMAND [ARGS]\n" +
            "  scan FOLDER [--kinds Image,Video,Audio] [--min-bytes N] [--removable] [--whitelist A,B] [--blacklist C,D]\n" +
            "  update PATH... | delete PATH... | rename OLD NEW | cleanup | small-files --min-bytes N\n" +
            "  thumbnails [--multicore] | upgrade-thumbnails | reset-thumbnails | gps | mime | places SERVER_URL [--km N]\n" +
            "  folder-tags | tag-upgrade [--stop] | user-tags | check-folder-tags FOLDER | list";

        public static int Main(string[] args)
        {
            // Both the library folder and the command are required; with fewer than two arguments
            // no library is opened.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var library = new LibraryAdapter(Path.GetFullPath(args[0]));
            // Set before CreateTask runs, because the tag commands get no library argument from
            // CreateTask.
            MediaLibraries.LocalLibrary = library;
            // Everything after the command: positional paths and flags such as --min-bytes, read
            // by CreateTask and Option.
            var options = args.Skip(2).ToList();
            // Taken before any task runs, so that it can be compared with the state afterwards;
            // "list" only prints it and schedules nothing.
            var before = List(library);
            if (args[1] == "list")
            {
                before.ForEach(Console.WriteLine);
                return 0;
            }

            // Stays null unless CreateTask sets it, which only cleanup and small-files do. The
            // closure reads the task's Count when it is called, which happens after the wait.
            Func<string> count = null;
            Task task;
            try
            {
                // ArgumentOutOfRangeException derives from ArgumentException, so a missing path
                // argument (options[0] or options[1]) and a --kinds name that Enum.Parse rejects
                // also end here and show the usage text.
                task = CreateTask(library, args[1], options, ref count);
            }
            catch (ArgumentException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // the tag tasks are on the scheduler already when StartTagParserTask gives them
            if (task != null && task.Owner == null)
            {
                library.TaskScheduler.Add(task);
            }
            // StopTagUpgrade is called only after the upgrade task has been created and handed to
            // the scheduler.
            if (args[1] == "tag-upgrade" && options.Contains("--stop"))
            {
                FolderTagExtensions.StopTagUpgrade();
            }
            // Waits up to 30 minutes. On a timeout the program returns 1 without saving or
            // printing a difference.
            if (!library.TaskScheduler.WaitUntilIdle(TimeSpan.FromMinutes(30)))
            {
                Console.Error.WriteLine("The task did not end in time.");
                return 1;
            }
            // Saves through the library before the second snapshot.
            library.Invoke(mediaLibrary => mediaLibrary.Save(true), DispatcherPriority.Normal);

            var after = List(library);
            // Except is a set difference, so duplicate lines count once. A row whose fields
            // changed shows up twice: as "- " with its old text and as "+ " with its new text. For
            // example, a file whose thumbnail state went from 0 to 1 gives one line of each.
            before.Except(after).ToList().ForEach(line => Console.WriteLine("- " + line));
            after.Except(before).ToList().ForEach(line => Console.WriteLine("+ " + line));
            if (count != null)
            {
                // Called only now, so it reports the task's Count after the scheduler is idle.
                Console.WriteLine("Count: " + count());
            }
            return 0;
        }

        /// <summary>
        /// Builds the task for one command. The file system and scanner settings are created fresh
        /// on each call and passed to the tasks that take them. An unknown command throws
        /// ArgumentException, which Main turns into the usage text.
        /// </summary>
        private static Task CreateTask(LibraryAdapter library, string command, List<string> options, ref Func<string> count)
        {
            var fileSystem = new LocalFileSystem();
            var settings = new FileScannerSettings();
            string minimumSize = Option(options, "--min-bytes");
            // The Where filter ignores the kind and only tests whether --min-bytes was given.
            // Either all three kinds get the same minimum or none is set; for example, --min-bytes
            // 1024 sets 1024 for Image, Audio and Video.
            foreach (var kind in new[] { MediaKind.Image, MediaKind.Audio, MediaKind.Video }.Where(kind => minimumSize != null))
            {
                settings.MinimumSizes[kind] = long.Parse(minimumSize, CultureInfo.InvariantCulture);
            }

            switch (command)
            {
                case "scan":
                    // options[0] is the folder to scan. The scan root uri is its full path with a
                    // slash appended.
                    string folder = Path.GetFullPath(options[0]);
                    // Defaults to all three kinds. Names must match MediaKind members as written;
                    // aliases such as Photo parse to the same value as Image.
                    var kinds = (Option(options, "--kinds") ?? "Image,Video,Audio").Split(',').Select(kind => (MediaKind)Enum.Parse(typeof(MediaKind), kind));
                    var drive = Register(library, folder, options.Contains("--removable"), kinds);
                    // Both are static lists on FileScannerTask, so SetList replaces their contents
                    // on every scan; an option that is not given leaves its list empty.
                    SetList(FileScannerTask.Whitelist, Option(options, "--whitelist"));
                    SetList(FileScannerTask.Backlist, Option(options, "--blacklist"));
                    return new FileScannerTask(library, drive, new Uri(folder + "/"), fileSystem, settings);
                case "update":
                    // The task's drive comes from the first path, while each entry carries the
                    // drive of its own path.
                    return new UpdateFilesTask(library, fileSystem, DriveOf(library, options[0]), options.Select(path => new FileUpdateInfo(DriveOf(library, path), new Uri(Path.GetFullPath(path)))).ToList(), settings);
                case "delete":
                    return new DeleteEntriesTask(library, fileSystem, DriveOf(library, options[0]), options.Select(path => new FileUpdateInfo(DriveOf(library, path), new Uri(Path.GetFullPath(path)))).ToList());
                case "rename":
                    // The drive is looked up from NEW (options[1]). NEW goes in as the first uri
                    // and OLD as the second, and the task takes the drive of this entry.
                    var renamed = new FileUpdateInfo(DriveOf(library, options[1]), new Uri(Path.GetFullPath(options[1])), new Uri(Path.GetFullPath(options[0])));
                    return new RenameEntriesTask(library, fileSystem, renamed.Drive, new[] { renamed });
                case "cleanup":
                    var cleanup = new CleanupTask(library, fileSystem);
                    // The closure captures the task, so Main reads Count after the run, not at
                    // this point.
                    count = () => cleanup.Count.ToString(CultureInfo.InvariantCulture);
                    return cleanup;
                case "small-files":
                    var smallFiles = new DeleteSmallFilesTask(library, settings);
                    count = () => smallFiles.Count.ToString(CultureInfo.InvariantCulture);
                    return smallFiles;
                case "thumbnails":
                    return new ThumbnailExtractionTask(library, fileSystem, 64, options.Contains("--multicore"));
                case "upgrade-thumbnails":
                    return new ThumbnailUpgradeTask(library);
                case "reset-thumbnails":
                    return new ResetThumbnailStateTask(library);
                case "gps":
                    return new GPSInfoUpgradeTask(library);
                case "mime":
                    return new MimeTypeUpgradeTask(library);
                case "places":
                    // A static setting, so it is assigned before the task is created.
                    PlaceAnalyzeTask.OSMNominatimServer = options[0];
                    // --km defaults to 3 and is parsed with the invariant culture, so "2.5" is
                    // accepted and "2,5" is not.
                    return new PlaceAnalyzeTask(library, double.Parse(Option(options, "--km") ?? "3", CultureInfo.InvariantCulture));
                case "folder-tags":
                    return FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser);
                case "tag-upgrade":
                    return FolderTagExtensions.StartTagParserTask(TagParserTaskType.TagUpgrade);
                case "user-tags":
                    return FolderTagExtensions.StartTagParserTask(TagParserTaskType.UserTagParser);
                case "check-folder-tags":
                    // Runs at once, on this thread, and schedules nothing. Returning null makes
                    // Main skip scheduling and go straight to the idle wait.
                    FolderTagExtensions.CheckAffectedFolderTag(DriveOf(library, options[0]), new Uri(Path.GetFullPath(options[0])));
                    return null;
            }
            throw new ArgumentException("Unknown command " + command);
        }

        private static string Option(List<string> options, string name)
        {
            // Returns the entry after the flag, or null if the flag is absent or comes last. For
            // example, ["x", "--km", "5"] gives "5", and ["--km"] gives null.
            int index = options.IndexOf(name);
            return index >= 0 && index + 1 < options.Count ? options[index + 1] : null;
        }

        private static void SetList(IList<string> list, string items)
        {
            // Clears the list first, so the given items replace any earlier ones. Null gives an
            // empty list, and empty pieces are dropped: "A,,B" yields A and B.
            list.Clear();
            foreach (var item in (items ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Registers the folder once as an indexed folder of the local drive, or of the removable drive.
        /// </summary>
        private static Drive Register(LibraryAdapter library, string folder, bool isRemovable, IEnumerable<MediaKind> kinds)
        {
            return library.Invoke(mediaLibrary =>
            {
                // Matches on IsLocalDrive != isRemovable. Without --removable this picks the first
                // drive with IsLocalDrive true; with it, the first drive with IsLocalDrive false.
                var drive = mediaLibrary.Entities.Drive.FirstOrDefault(item => item.IsLocalDrive != isRemovable);
                if (drive == null)
                {
                    drive = new Drive { DriveName = "file://", IsLocalDrive = !isRemovable, VolumeId = isRemovable ? "removable" : "local" };
                    mediaLibrary.Entities.AddToDrive(drive);
                }
                // Skips adding when the drive already has an indexed folder whose path equals the
                // folder plus "/", so repeated scans of one folder register it only once.
                if (!mediaLibrary.IndexedFolders.Any(item => item.FKDrive == drive.PKDrive && item.Path == folder + "/"))
                {
                    mediaLibrary.IndexedFolders.Add(drive, folder, kinds);
                    mediaLibrary.IndexedFolders.SaveChanges(false);
                }
                mediaLibrary.Save(true);
                return drive;
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// The drive of the indexed folder that holds the path, else the local drive.
        /// </summary>
        private static Drive DriveOf(LibraryAdapter library, string path)
        {
            // Only the full path is captured; the lookup itself runs inside Invoke.
            string fullPath = Path.GetFullPath(path);
            return library.Invoke(mediaLibrary =>
            {
                // Keeps the indexed folders whose path is a prefix of the full path plus "/". When
                // several match, the longest (deepest) path wins.
                var indexedFolder = mediaLibrary.IndexedFolders.Where(item => (fullPath + "/").StartsWith(item.Path, StringComparison.Ordinal)).OrderByDescending(item => item.Path.Length).FirstOrDefault();
                // Falls back to the first local drive, and gives null when the store has none.
                return indexedFolder != null ? indexedFolder.Drive : mediaLibrary.Entities.Drive.FirstOrDefault(item => item.IsLocalDrive);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Gives one line per drive, indexed folder, folder, file, place and configuration entry,
        /// in that order. All values are formatted with the invariant culture, so two snapshots of
        /// the same store give equal lines.
        /// </summary>
        private static List<string> List(LibraryAdapter library)
        {
            return library.Invoke(mediaLibrary =>
            {
                var entities = mediaLibrary.Entities;
                var lines = new List<string>();
                lines.AddRange(entities.Drive.Select(drive => string.Format(CultureInfo.InvariantCulture, "drive {0} {1} local={2} volume={3}", drive.PKDrive, drive.DriveName, drive.IsLocalDrive, drive.VolumeId)));
                lines.AddRange(mediaLibrary.IndexedFolders.Select(folder => string.Format(CultureInfo.InvariantCulture, "indexed drive={0} {1} kinds={2}", folder.FKDrive, folder.Path, string.Join(",", folder.MediaKinds))));
                lines.AddRange(entities.Folder.Select(folder => string.Format(CultureInfo.InvariantCulture, "folder {0} drive={1} {2}", folder.PKFolder, folder.FKDrive, folder.FolderName)));
                foreach (var file in entities.File)
                {
                    // Tags are sorted before joining, so the order of the link rows cannot make an
                    // unchanged file look changed.
                    var tags = from link in entities.TagFile where link.FKFile == file.PKFile from tag in entities.Tag where tag.PKTag == link.FKTag select tag.Kind + ":" + tag.Name;
                    // Takes the first FileTag2 row with KeyType File for this file; the line shows
                    // "none" when no such row exists.
                    var row = entities.FileTag2.FirstOrDefault(item => item.KeyType == RefColumnType.File && item.PrimaryKey == file.PKFile);
                    // The thumbnail state is printed as a number, since several ThumbnailState
                    // names share one value.
                    lines.Add(string.Format(CultureInfo.InvariantCulture,
                        "file {0} folder={1} {2}{3} kind={4}/{5} size={6} modified={7:u} mime={8} position={9},{10} thumbnail={11} guid={12} title={13} event={14} hidden={15} gps-read={16} place-analysed={17} tag-row={18} tags=[{19}]",
                        file.PKFile, file.FKFolder, file.FileName, file.Extension, file.MediaType, file.MediaKindString, file.FileSize, file.FileModificationTime, file.MimeType,
                        file.Latitude, file.Longitude, (int)file.ThumbnailState, file.Guid, file.Title, file.EventName, file.IsHidden, file.IsGPSInfoUpgraded, file.IsPlaceAnalyzed,
                        row == null ? "none" : string.Format(CultureInfo.InvariantCulture, "folder-parsed:{0},user-parsed:{1}", row.IsFolderTagParsed, row.IsUserTagParsed),
                        string.Join(",", tags.OrderBy(tag => tag))));
                }
                foreach (var place in entities.Place)
                {
                    // A trailing "*" marks the master file of the place.
                    var files = entities.PlaceFile.Where(item => item.FKPlace == place.PKPlace).Select(item => item.FKFile + (item.IsMaster ? "*" : string.Empty));
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "place {0} {1} city={2} country={3} files={4}", place.PKPlace, place.DisplayName, place.City, place.Country, string.Join(",", files)));
                }
                lines.AddRange(entities.Configuration.Select(configuration => "configuration " + configuration.Key + "=" + configuration.Value));
                return lines;
            }, DispatcherPriority.Normal);
        }
    }
}
