/*
 * Tests the update tasks that handle changes made on disk after the first Scan: UpdateFilesTask
 * for new or changed files and folders, DeleteEntriesTask for removed ones, and RenameEntriesTask
 * for moved ones. Each test changes the media folder, builds FileUpdateInfo entries for the drive
 * Scan returned, runs the task to idle, then checks the file, folder, tag and indexed-folder rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateAddsANewFileOnceAndReadsAChangedFileAgain()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Picture("Holiday/sky.jpg");
                var drive = test.Scan();
                test.Library.Invoke(library =>
                {
                    var row = library.Entities.File.Single(file => file.FileName == "sea");
                    // Gives sea an error state and hides it, so the test can show that reading the
                    // changed file again clears both.
                    row.ErrorState = (FileErrorState)1;
                    row.IsHidden = true;
                    // sky is not changed on disk; its Available thumbnail state must survive the
                    // update.
                    library.Entities.File.Single(file => file.FileName == "sky").ThumbnailState = ThumbnailState.Available;
                }, DispatcherPriority.Normal);
                // Rewriting sea at 300×200 changes its size and write time, the two values checked
                // later.
                string changed = test.Picture("Holiday/sea.jpg", 300, 200);
                test.Picture("Holiday/new.jpg");

                test.Run(new UpdateFilesTask(test.Library, new LocalFileSystem(), drive,
                    new[] { "Holiday/new.jpg", "Holiday/new.jpg", "Holiday/sea.jpg", "Holiday/sky.jpg" }.Select(path => new FileUpdateInfo(drive, test.UriOf(path))).ToList(), test.Settings));

                Assert.Single(test.Files(), file => file.FileName == "new");
                var newFile = test.FileRow("new.jpg");
                // The new file's event name comes from its folder, Holiday.
                Assert.Equal("Holiday", newFile.EventName);
                Assert.Equal(1, test.Query(entities => entities.FileTag2.Count(row => row.PrimaryKey == newFile.PKFile)));
                var sea = test.FileRow("sea.jpg");
                Assert.Equal(new FileInfo(changed).Length, sea.FileSize);
                Assert.Equal(new FileInfo(changed).LastWriteTimeUtc, sea.FileModificationTime);
                Assert.Equal(FileErrorState.None, sea.ErrorState);
                Assert.False(sea.IsHidden.Value);
                Assert.Equal(ThumbnailState.Available, test.FileRow("sky.jpg").ThumbnailState);
            }
        }

        [Fact]
        public void UpdateOfANewFolderScansItAndLeavesKindsThatAreNotScanned()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                // Only images are registered, so song.wav is left out even though it is named in
                // the update list below.
                var drive = test.Scan(false, MediaKind.Image);
                test.Picture("Later/a.jpg");
                test.Picture("Later/b.png");
                test.Bytes("song.wav", 3000);

                test.Run(new UpdateFilesTask(test.Library, new LocalFileSystem(), drive,
                    new[] { new FileUpdateInfo(drive, test.UriOf("Later")), new FileUpdateInfo(drive, test.UriOf("song.wav")) }, test.Settings));

                // Sorted by name without extension; song is missing because audio is not indexed.
                Assert.Equal(new[] { "a", "b", "sea" }, test.Files().Select(file => file.FileName));
            }
        }

        [Fact]
        public void DeleteRemovesTheRowsOfDeletedFilesAndTheirFolderTag()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Picture("Work/desk.jpg");
                var drive = test.Scan();
                // The parser task is constructed directly instead of through StartTagParserTask.
                test.Run(new FolderTagParserTask());
                Assert.Equal(new[] { "Holiday" }, test.TagsOf("sea.jpg", TagKind.Folder));
                System.IO.File.Delete(Path.Combine(test.Media, "Holiday/sea.jpg"));

                test.Run(new DeleteEntriesTask(test.Library, new LocalFileSystem(), drive, new[] { new FileUpdateInfo(drive, test.UriOf("Holiday/sea.jpg")) }));

                Assert.Equal(new[] { "desk" }, test.Files().Select(file => file.FileName));
                // The Holiday tag goes with its only file; the Work tag stays.
                Assert.Equal(new[] { "Work" }, test.Query(entities => entities.Tag.Select(tag => tag.Name).ToList()));
            }
        }

        [Fact]
        public void DeleteOfAFolderRemovesItsSubFoldersAndItsIndexedFolder()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Picture("Holiday/Beach/sand.jpg");
                test.Picture("desk.jpg");
                var drive = test.Scan();
                // Indexes Holiday as a second folder on the same drive, since Register reuses the
                // local drive, so deleting Holiday must also remove that indexed folder.
                test.Register(Path.Combine(test.Media, "Holiday"));
                Directory.Delete(Path.Combine(test.Media, "Holiday"), true);

                test.Run(new DeleteEntriesTask(test.Library, new LocalFileSystem(), drive, new[] { new FileUpdateInfo(drive, test.UriOf("Holiday")) }));

                Assert.Equal(new[] { "desk" }, test.Files().Select(file => file.FileName));
                // Only one folder row is left, the one holding desk.jpg.
                Assert.Single(test.Query(entities => entities.Folder.ToList()));
                // Reopening reads the indexed folders as they were saved; only the media root,
                // with its trailing slash, remains.
                test.Open();
                Assert.Equal(new[] { test.Media + "/" }, test.Library.Invoke(library => library.IndexedFolders.Select(folder => folder.Path).ToList(), DispatcherPriority.Normal));
            }
        }

        [Fact]
        public void RenameOfAFileKeepsItsRowUnderTheNewName()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                var drive = test.Scan();
                // An unchanged Guid after the rename shows the row was kept, not replaced.
                string guid = test.FileRow("sea.jpg").Guid;
                System.IO.File.Move(Path.Combine(test.Media, "sea.jpg"), Path.Combine(test.Media, "ocean.jpeg"));

                // The new URI comes first, then the old one.
                test.Run(new RenameEntriesTask(test.Library, new LocalFileSystem(), drive, new[] { new FileUpdateInfo(drive, test.UriOf("ocean.jpeg"), test.UriOf("sea.jpg")) }));

                var file = test.Files().Single();
                Assert.Equal("ocean", file.FileName);
                Assert.Equal(".jpeg", file.Extension);
                Assert.Equal(guid, file.Guid);
            }
        }

        [Fact]
        public void RenameOfAFolderCarriesItsRowsTagsAndEventNameOver()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Picture("Holiday/Beach/sand.jpg");
                var drive = test.Scan();
                test.Run(new FolderTagParserTask());
                Directory.Move(Path.Combine(test.Media, "Holiday"), Path.Combine(test.Media, "Trip"));

                test.Run(new RenameEntriesTask(test.Library, new LocalFileSystem(), drive, new[] { new FileUpdateInfo(drive, test.UriOf("Trip"), test.UriOf("Holiday")) }));

                // Both the renamed folder and its subfolder must be stored under Trip, and no
                // folder name may still contain Holiday.
                var folders = test.Query(entities => entities.Folder.Select(folder => folder.FolderName).ToList());
                Assert.Contains(folders, name => name.EndsWith("\\Trip\\", StringComparison.Ordinal));
                Assert.Contains(folders, name => name.EndsWith("\\Trip\\Beach\\", StringComparison.Ordinal));
                Assert.DoesNotContain(folders, name => name.Contains("Holiday"));
                // The folder tags follow the new folder names: sea gets Trip and sand gets Beach.
                Assert.Equal(new[] { "Trip" }, test.TagsOf("sea.jpg", TagKind.Folder));
                Assert.Equal(new[] { "Beach" }, test.TagsOf("sand.jpg", TagKind.Folder));
                Assert.Equal("Trip", test.FileRow("sea.jpg").EventName);
                Assert.Equal(new Uri(Path.Combine(test.Media, "Trip/Beach/sand.jpg")), test.FileRow("sand.jpg").Uri);
            }
        }

        [Fact]
        public void RenameOfAFileThatTheLibraryNeverHadAddsIt()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                var drive = test.Scan();
                test.Picture("found.jpg");

                // lost.jpg was never in the library, so the rename has no row to move and must add
                // found.jpg as a new file with one FileTag2 row.
                test.Run(new RenameEntriesTask(test.Library, new LocalFileSystem(), drive, new[] { new FileUpdateInfo(drive, test.UriOf("found.jpg"), test.UriOf("lost.jpg")) }));

                var found = test.FileRow("found.jpg");
                Assert.NotNull(found);
                Assert.Equal(1, test.Query(entities => entities.FileTag2.Count(row => row.PrimaryKey == found.PKFile)));
            }
        }
    }
}
