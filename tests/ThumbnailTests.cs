/*
 * Tests the thumbnail tasks: extraction with and without multicore, skipping a folder whose media
 * object id is 0, suspension by a higher task, moving older library thumbnails to the global
 * provider, and resetting thumbnails. Each test creates pictures with TestLibrary, scans them,
 * runs a task to idle, then checks each file row's ThumbnailState and, through SizeOf, the pixel
 * size of the thumbnail the global provider holds for that file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class ThumbnailTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ThumbnailsAreMadeOfEveryPictureThatNeedsOne(bool isMulticore)
        {
            using (var test = new TestLibrary())
            {
                for (int index = 0; index < 5; index++)
                {
                    test.Picture("p" + index + ".jpg", 600, 400);
                }
                test.Picture("tall.png", 100, 300);
                // Zero bytes named ".jpg", so extraction must fail for this file.
                test.Bytes("broken.jpg", 200);
                test.Bytes("song.wav", 3000);
                test.Scan();

                test.Run(new ThumbnailExtractionTask(test.Library, new LocalFileSystem(), 4, isMulticore));

                // Reopening checks the states that were saved, not only the ones in memory.
                test.Open();
                Assert.All(test.Files().Where(file => file.FileName.StartsWith("p", StringComparison.Ordinal)), file => Assert.Equal(ThumbnailState.Available, file.ThumbnailState));
                Assert.Equal(ThumbnailState.FailedToCreateThumbnail, test.FileRow("broken.jpg").ThumbnailState);
                // A sound file is not handled and stays Unknown.
                Assert.Equal(ThumbnailState.Unknown, test.FileRow("song.wav").ThumbnailState);
                // 600×400 scaled to width 256 keeps its 3:2 ratio: 400 × 256 / 600 = 170.67,
                // rounded to 171.
                Assert.Equal(new Size(256, 171), SizeOf(test, "p3.jpg", ThumbnailSize.Large));
                // The tall 100×300 picture is scaled to height 128: 100 × 128 / 300 = 42.67,
                // rounded to 43.
                Assert.Equal(new Size(43, 128), SizeOf(test, "tall.png", ThumbnailSize.Small));
                Assert.Null(SizeOf(test, "broken.jpg", ThumbnailSize.Large));
            }
        }

        [Fact]
        public void AChunkOfFilesWithoutMediaObjectIdsIsPassedOver()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("a/old.jpg");
                test.Picture("b/new.jpg");
                test.Scan();
                // Folder names are stored with backslashes. Setting folder a's MediaObjectFolderId
                // to 0 must make the task pass over old.jpg and leave it NoThumbnail while new.jpg
                // is still processed.
                test.Library.Invoke(library => library.Entities.Folder.Single(folder => folder.FolderName.EndsWith("\\a\\", StringComparison.Ordinal)).MediaObjectFolderId = 0, DispatcherPriority.Normal);

                test.Run(new ThumbnailExtractionTask(test.Library, new LocalFileSystem(), 1, false));

                Assert.Equal(ThumbnailState.NoThumbnail, test.FileRow("old.jpg").ThumbnailState);
                Assert.Equal(ThumbnailState.Available, test.FileRow("new.jpg").ThumbnailState);
            }
        }

        [Fact]
        public void AHigherTaskSuspendsTheThumbnailTaskWhichThenGoesOn()
        {
            using (var test = new TestLibrary())
            {
                for (int index = 0; index < 4; index++)
                {
                    test.Picture("p" + index + ".jpg", 300, 200);
                }
                test.Scan();
                var task = new ThumbnailExtractionTask(test.Library, new LocalFileSystem(), 1, false);
                var events = new List<string>();
                // State changes and the static activation events go into one list, so the order in
                // which they interleave is what gets checked.
                task.StateChanged += (sender, e) => events.Add(e.TaskState.ToString());
                EventHandler activated = (sender, e) =>
                {
                    events.Add("Activated");
                    // Only the first activation adds the cleanup task. The expected sequence shows
                    // the thumbnail task deactivated and suspended while cleanup runs, then
                    // activated and running again until it finishes.
                    if (events.Count == 1)
                    {
                        test.Library.TaskScheduler.Add(new CleanupTask(test.Library, new LocalFileSystem()));
                    }
                };
                EventHandler deactivated = (sender, e) => events.Add("Deactivated");
                // These are static events, so the handlers are removed in finally to keep them
                // from firing in later tests.
                ThumbnailExtractionTask.ThumbnailTaskActivated += activated;
                ThumbnailExtractionTask.ThumbnailTaskDeactivated += deactivated;
                try
                {
                    test.Run(task);
                }
                finally
                {
                    ThumbnailExtractionTask.ThumbnailTaskActivated -= activated;
                    ThumbnailExtractionTask.ThumbnailTaskDeactivated -= deactivated;
                }

                Assert.Equal(new[] { "Activated", "Deactivated", "Suspended", "Activated", "Running", "Deactivated" }, events);
                Assert.All(test.Files(), file => Assert.Equal(ThumbnailState.Available, file.ThumbnailState));
            }
        }

        [Fact]
        public void UpgradeMovesTheLibrarysOlderThumbnailsToTheProvider()
        {
            using (var test = new TestLibrary())
            {
                foreach (var name in new[] { "both", "large", "none", "contained" })
                {
                    test.Picture(name + ".jpg");
                }
                test.Scan();
                test.Library.Invoke(library =>
                {
                    foreach (var file in library.Entities.File)
                    {
                        // Puts every file in an older state: "contained" as FileContained, all the
                        // others as BestMatchTooSmall.
                        file.ThumbnailState = file.FileName == "contained" ? ThumbnailState.FileContained : ThumbnailState.BestMatchTooSmall;
                    }
                }, DispatcherPriority.Normal);
                string source = test.Picture("source.jpg", 512, 256);
                // Creates the library's single file-storage folder, where older thumbnails are
                // kept.
                Directory.CreateDirectory(test.Library.AllFileStorageFolders.Single());
                // Copies the 512×256 source as old thumbnails: both a large and a small one for
                // "both", only a large one for "large", and none for "none".
                foreach (var old in new[] { Tuple.Create("both", ThumbnailSize.Large), Tuple.Create("both", ThumbnailSize.Small), Tuple.Create("large", ThumbnailSize.Large) })
                {
                    System.IO.File.Copy(source, test.Library.GetThumbnailPath(test.FileRow(old.Item1 + ".jpg").Guid, old.Item2));
                }

                test.Run(new ThumbnailUpgradeTask(test.Library));

                Assert.Equal(ThumbnailState.Available, test.FileRow("both.jpg").ThumbnailState);
                Assert.Equal(ThumbnailState.Available, test.FileRow("large.jpg").ThumbnailState);
                Assert.Equal(ThumbnailState.Available, test.FileRow("contained.jpg").ThumbnailState);
                Assert.Equal(ThumbnailState.NoThumbnail, test.FileRow("none.jpg").ThumbnailState);
                // The old small thumbnail is taken over unchanged at 512×256.
                Assert.Equal(new Size(512, 256), SizeOf(test, "both.jpg", ThumbnailSize.Small));
                // With no old small thumbnail, one is made from the large: 512×256 scaled to width
                // 160 gives 160×80.
                Assert.Equal(new Size(160, 80), SizeOf(test, "large.jpg", ThumbnailSize.Small));
                // Every old thumbnail file has been removed from the storage folder.
                Assert.Empty(Directory.GetFiles(test.Library.AllFileStorageFolders.Single()));
            }
        }

        [Fact]
        public void ResetDeletesTheThumbnailsSoThatTheyAreMadeAgain()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                // the name of this song's thumbnails is too long for the file system, so they cannot be deleted
                string song = new string('s', 246) + ".wav";
                test.Bytes(song, 3000);
                test.Scan();
                test.Run(new ThumbnailExtractionTask(test.Library, new LocalFileSystem(), 8, false));
                Assert.NotNull(SizeOf(test, "sea.jpg", ThumbnailSize.Large));

                test.Run(new ResetThumbnailStateTask(test.Library));

                // The picture goes to Unavailable and its thumbnail file is removed; the song
                // keeps its Unknown state.
                Assert.Equal(ThumbnailState.Unavailable, test.FileRow("sea.jpg").ThumbnailState);
                Assert.Equal(ThumbnailState.Unknown, test.FileRow(song).ThumbnailState);
                Assert.Null(SizeOf(test, "sea.jpg", ThumbnailSize.Large));
                // A second extraction must make the deleted thumbnail again.
                test.Run(new ThumbnailExtractionTask(test.Library, new LocalFileSystem(), 8, false));
                Assert.NotNull(SizeOf(test, "sea.jpg", ThumbnailSize.Large));
            }
        }

        /// <summary>
        /// Derives the media object id from the file row and its folder's MediaObjectFolderId, asks
        /// the global provider for the one path of that size, and returns null when no file exists
        /// there. The image is disposed at once, so the file is not held open when Dispose deletes
        /// the root.
        /// </summary>
        private static Size? SizeOf(TestLibrary test, string name, ThumbnailSize size)
        {
            var file = test.FileRow(name);
            var id = Ellemex.Framework.MediaLibrary.File.GetMediaObjectId(file, test.Query(entities => Folder.GetFolder(entities, file.FKFolder).MediaObjectFolderId), false);
            string path = Ellemex.Framework.MediaLibrary.MediaLibrary.GlobalThumbnailProvider.GetThumbnailPaths(id, new[] { size }).Single().FindUri().LocalPath;
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            using (var image = Image.FromFile(path))
            {
                return image.Size;
            }
        }
    }
}
