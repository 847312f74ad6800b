/*
 * Tests the tag parser tasks on a scanned TestLibrary: folder tags, user keyword tags, the upgrade
 * of an older library, stopping that upgrade, retagging one affected folder, and the limit on how
 * many tag tasks can be active at once. Each test creates files, calls Scan, starts a task with
 * FolderTagExtensions.StartTagParserTask and runs it to idle, then checks the TagFile, Tag and
 * FileTag2 rows. A file's FileTag2 row has the file's PKFile as its PrimaryKey and holds flags
 * saying which parsers have already handled it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class TagTests
    {
        [Fact]
        public void FolderTagsTagEachPictureOnceWithItsFolderName()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                // A sound file in the same folder, to show that only pictures get the folder tag.
                test.Bytes("Holiday/song.wav", 3000);
                test.Scan();

                test.Run(FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));

                Assert.Equal(new[] { "Holiday" }, test.TagsOf("sea.jpg", TagKind.Folder));
                Assert.Empty(test.TagsOf("song.wav", TagKind.Folder));
                var sea = test.FileRow("sea.jpg");
                // The picture's FileTag2 row must be marked as folder-parsed.
                Assert.True(test.Query(entities => entities.FileTag2.Single(row => row.PrimaryKey == sea.PKFile).IsFolderTagParsed.Value));
                // At this point the only link is sea's Holiday tag, so Single succeeds. Removing
                // it and running the parser again shows that the parsed flag keeps the file from
                // being tagged a second time.
                test.Library.Invoke(library => library.Entities.DeleteObject(library.Entities.TagFile.Single()), DispatcherPriority.Normal);
                test.Run(FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));
                Assert.Empty(test.TagsOf("sea.jpg", TagKind.Folder));
            }
        }

        [Fact]
        public void TagUpgradeGivesUntaggedFilesTheirFolderTagAndAlbumFilesTheAlbumName()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Picture("Holiday/sky.jpg");
                test.Scan();
                // Playlist 1 ("Best of", TypeAsNumber 2) holds file 1, and playlist 2
                // (TypeAsNumber 1) holds file 2. The assertions expect only the first to become an
                // Album tag.
                UpgradeFrom(test, "<Playlist><PKPlaylist>1</PKPlaylist><Name>Best of</Name><TypeAsNumber>2</TypeAsNumber></Playlist>" +
                    "<Playlist><PKPlaylist>2</PKPlaylist><Name>Not an album</Name><TypeAsNumber>1</TypeAsNumber></Playlist>",
                    "<PlaylistFile><FKPlaylist>1</FKPlaylist><FKFile>1</FKFile></PlaylistFile><PlaylistFile><FKPlaylist>2</FKPlaylist><FKFile>2</FKFile></PlaylistFile>");

                test.Run(FolderTagExtensions.StartTagParserTask(TagParserTaskType.TagUpgrade));

                Assert.Equal(new[] { "Holiday" }, test.TagsOf("sea.jpg", TagKind.Folder));
                Assert.Equal(new[] { "Holiday" }, test.TagsOf("sky.jpg", TagKind.Folder));
                // UpgradeFrom deleted every FileTag2 row, so both files must now have a new row
                // flagged as folder-parsed.
                Assert.Equal(2, test.Query(entities => entities.FileTag2.Count(row => row.IsFolderTagParsed == true)));
                // The file that got PKFile 1 during the scan is looked up by key instead of being
                // assumed to be sea or sky.
                var albumFile = test.Query(entities => entities.File.Single(file => file.PKFile == 1)).FileName + ".jpg";
                Assert.Equal(new[] { "Best of" }, test.TagsOf(albumFile, TagKind.Album));
                Assert.Single(test.Query(entities => entities.Tag.Where(tag => tag.Kind == TagKind.Album).ToList()));
            }
        }

        [Fact]
        public void StopTagUpgradeAbortsTheTaskBeforeItHasTaggedEverything()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg");
                test.Scan();
                // Empty strings leave the playlist tables empty; only the FileTag2 rows are
                // removed.
                UpgradeFrom(test, string.Empty, string.Empty);
                // Assigned inside the lambda so the task can still be checked after Run.
                Ellemex.Framework.SmmBasics.Task task = null;

                // Starting and stopping in one Invoke means both happen before the dispatcher
                // handles other queued work. The assertions expect the task to be aborted with
                // nothing tagged.
                test.Library.Invoke(library =>
                {
                    task = FolderTagExtensions.StartTagParserTask(TagParserTaskType.TagUpgrade);
                    FolderTagExtensions.StopTagUpgrade();
                }, DispatcherPriority.Normal);
                test.Run();

                Assert.True(task.IsAborted);
                Assert.Empty(test.TagsOf("sea.jpg", TagKind.Folder));
                // An aborted task must also have left the shared ActiveTasks list.
                Assert.Empty(FolderTagExtensions.ActiveTasks);
            }
        }

        [Fact]
        public void UserTagsTagFilesWithTheirKeywordsAndMarkTheUpgradeDone()
        {
            using (var test = new TestLibrary())
            {
                // The assertions expect berlin.jpg to carry the keywords Berlin and Holiday and
                // nogps.jpg to carry none.
                test.Data("berlin.jpg", "berlin.jpg");
                test.Data("nogps.jpg", "nogps.jpg");
                test.Scan();

                test.Run(FolderTagExtensions.StartTagParserTask(TagParserTaskType.UserTagParser));

                Assert.Equal(new[] { "Berlin", "Holiday" }, test.TagsOf("berlin.jpg", TagKind.User));
                Assert.Empty(test.TagsOf("nogps.jpg", TagKind.User));
                // Every FileTag2 row with KeyType 0 must be flagged as user-parsed, and only
                // berlin.jpg must have a row with KeyType 2.
                Assert.True(test.Query(entities => entities.FileTag2.Where(row => row.KeyType == 0).All(row => row.IsUserTagParsed)));
                Assert.Equal(new[] { test.FileRow("berlin.jpg").PKFile }, test.Query(entities => entities.FileTag2.Where(row => row.KeyType == 2).Select(row => row.PrimaryKey).ToArray()));
                // Reopening reads the configuration value as it was saved.
                test.Open();
                Assert.Equal("true", test.Query(entities => entities.Configuration.Single(row => row.Key == "LibraryUpgrade.UserTagUpgraded.Bool").Value));
            }
        }

        [Fact]
        public void CheckAffectedFolderTagTagsThePicturesUnderTheFolderAgainButNotThoseWithUserTags()
        {
            using (var test = new TestLibrary())
            {
                test.Data("berlin.jpg", "Trip/berlin.jpg");
                test.Data("nogps.jpg", "Trip/Day/nogps.jpg");
                test.Picture("other.jpg");
                var drive = test.Scan();
                // Both parsers run first; then every link is deleted, so any tag found afterwards
                // can only come from CheckAffectedFolderTag.
                test.Run(FolderTagExtensions.StartTagParserTask(TagParserTaskType.UserTagParser), FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));
                test.Library.Invoke(library =>
                {
                    foreach (var link in library.Entities.TagFile.ToList())
                    {
                        library.Entities.DeleteObject(link);
                    }
                }, DispatcherPriority.Normal);

                FolderTagExtensions.CheckAffectedFolderTag(drive, new Uri(Path.Combine(test.Media, "Trip")));
                // CheckAffectedFolderTag is not passed to Run; the empty Run waits for whatever it
                // scheduled.
                test.Run();

                // nogps.jpg in Trip/Day gets its own folder's name, "Day", not "Trip". berlin.jpg
                // has user tags and gets none, and other.jpg lies outside Trip and gets none.
                Assert.Equal(new[] { "Day" }, test.TagsOf("nogps.jpg", TagKind.Folder));
                Assert.Empty(test.TagsOf("berlin.jpg", TagKind.Folder));
                Assert.Empty(test.TagsOf("other.jpg", TagKind.Folder));
            }
        }

        [Fact]
        public void AtMostThreeTagTasksRunAndEachLeavesWhenItCompletes()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                test.Scan();

                test.Library.Invoke(library =>
                {
                    // All four starts happen inside one Invoke, before any task can end, so the
                    // first three are accepted and the fourth returns null.
                    for (int index = 0; index < 3; index++)
                    {
                        Assert.NotNull(FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));
                    }
                    Assert.Null(FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));
                }, DispatcherPriority.Normal);
                test.Run();

                Assert.Empty(FolderTagExtensions.ActiveTasks);
                // Once the scheduler has gone idle and ActiveTasks is empty, a new start is
                // accepted again. This task is not run here; Dispose waits for it.
                Assert.NotNull(FolderTagExtensions.StartTagParserTask(TagParserTaskType.FolderTagParser));
            }
        }

        // An older library: files without tag rows, and the given playlists.
        private static void UpgradeFrom(TestLibrary test, string playlists, string playlistFiles)
        {
            // Deleting every FileTag2 row and saving makes the files look as if no parser had ever
            // handled them.
            test.Library.Invoke(library =>
            {
                foreach (var row in library.Entities.FileTag2.ToList())
                {
                    library.Entities.DeleteObject(row);
                }
                library.Save(true);
            }, DispatcherPriority.Normal);
            string path = Path.Combine(test.Root, "library", "Library.xml");
            string xml = System.IO.File.ReadAllText(path);
            // Fills the empty Playlist and PlaylistFile elements of the saved XML with the given
            // rows. If the saved file has no such empty elements, Replace changes nothing. The
            // library is then reopened from the edited file.
            System.IO.File.WriteAllText(path, xml.Replace("<Playlist />", "<Playlist>" + playlists + "</Playlist>").Replace("<PlaylistFile />", "<PlaylistFile>" + playlistFiles + "</PlaylistFile>"));
            test.Open();
        }
    }
}
