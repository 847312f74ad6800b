/*
 * Scans a test media folder with FileScannerTask and checks which files and folders get rows. The
 * tests cover supported visible files at or over their kind's minimum size, scanning only the
 * asked media kind, rows kept or removed on a second scan, and the whitelist and blacklist of a
 * removable scan. Whitelist, Backlist, ProcessedCount and the progress event are static, so they
 * hold across tests.
 */
using System;
using System.IO;
using System.Linq;
using Ellemex.Framework.MediaLibrary;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanAddsTheSupportedVisibleFilesThatAreNotTooSmall()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Holiday/sea.jpg", 400, 300);
                test.Picture("Holiday/Beach/sand.png");
                test.Bytes("Holiday/song.wav", 3000);
                // These are expected to be left out: the hidden dot file, the txt file, tiny.jpg
                // at 10 bytes (under the 100-byte image minimum) and the empty folder.
                test.Picture("Holiday/.hidden.jpg");
                test.Bytes("notes.txt", 3000);
                test.Bytes("tiny.jpg", 10);
                Directory.CreateDirectory(Path.Combine(test.Media, "Empty"));
                test.Settings.MinimumSizes[MediaKind.Image] = 100;

                test.Scan();

                Assert.Equal(new[] { "sand.png", "sea.jpg", "song.wav" }, test.Files().Select(file => file.FileName + file.Extension));
                var sea = test.FileRow("sea.jpg");
                Assert.Equal(new FileInfo(Path.Combine(test.Media, "Holiday/sea.jpg")).Length, sea.FileSize);
                Assert.Equal("image", sea.MediaKindString);
                Assert.Equal(MediaKind.Image, sea.MediaKind);
                Assert.Equal("sea", sea.Title);
                // The event name comes from the folder the file is in, and the title from its name
                // without extension.
                Assert.Equal("Holiday", sea.EventName);
                Assert.Equal(new Uri(Path.Combine(test.Media, "Holiday/sea.jpg")), sea.Uri);
                // There are three rows of key type 0 not yet parsed, as many as the files added.
                Assert.Equal(3, test.Query(entities => entities.FileTag2.Count(row => row.KeyType == 0 && row.IsFolderTagParsed == false)));
                Assert.DoesNotContain(test.Query(entities => entities.Folder.ToList()), folder => folder.FolderName.Contains("Empty") || folder.FolderName.Contains("Docs"));

                test.Open();
                // The guid has to stay the same after test.Open.
                Assert.Equal(sea.Guid, test.FileRow("sea.jpg").Guid);
            }
        }

        [Fact]
        public void ScanOfImagesLeavesTheSoundOut()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                test.Bytes("song.wav", 3000);

                test.Scan(false, MediaKind.Image);

                Assert.Equal(new[] { "sea" }, test.Files().Select(file => file.FileName));
            }
        }

        [Fact]
        public void ScanAgainRemovesDeletedFilesAndFoldersAndTakesTheNewSize()
        {
            using (var test = new TestLibrary())
            {
                // sea.jpg is written small first and larger later, so the second scan must take
                // the new size.
                string sea = test.Picture("Holiday/sea.jpg", 40, 30);
                test.Picture("Holiday/sky.jpg");
                test.Picture("Holiday/Beach/sand.png");
                test.Scan();
                string guid = test.FileRow("sea.jpg").Guid;

                System.IO.File.Delete(Path.Combine(test.Media, "Holiday/sky.jpg"));
                Directory.Delete(Path.Combine(test.Media, "Holiday/Beach"), true);
                test.Picture("Holiday/sea.jpg", 400, 300);
                // The second scan runs as a FileScannerTask on the drive row and the media root
                // uri, which ends in a slash.
                test.Run(new FileScannerTask(test.Library, test.Query(entities => entities.Drive.Single()), new Uri(test.Media + "/"), new LocalFileSystem(), test.Settings));

                Assert.Equal(new[] { "sea.jpg" }, test.Files().Select(file => file.FileName + file.Extension));
                Assert.Equal(new FileInfo(sea).Length, test.FileRow("sea.jpg").FileSize);
                // The guid is kept, so the row was updated and not replaced.
                Assert.Equal(guid, test.FileRow("sea.jpg").Guid);
                Assert.DoesNotContain(test.Query(entities => entities.Folder.ToList()), folder => folder.FolderName.EndsWith("\\Beach\\", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void RemovableScanTakesTheWhitelistFirstSkipsTheBlacklistAndCountsProgress()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("Other/o.jpg");
                test.Picture("Wanted/w.jpg");
                test.Picture("Banned/b.jpg");
                test.Picture("top.jpg");
                FileScannerTask.Whitelist.Add("Wanted");
                // Ban is only the start of Banned, and b.jpg is expected to get no row.
                FileScannerTask.Backlist.Add("Ban");
                int progress = 0;
                EventHandler<EventArgs> counter = (sender, e) => progress++;
                FileScannerTask.FileScannerProgressChanged += counter;
                try
                {
                    test.Scan(true);
                }
                finally
                {
                    // The event is static, so the handler is removed in finally even when the scan
                    // throws.
                    FileScannerTask.FileScannerProgressChanged -= counter;
                }

                var folders = test.Query(entities => entities.Folder.OrderBy(folder => folder.PKFolder).Select(folder => folder.FolderName).ToList());
                // The folder with the lowest key is Wanted, so the whitelist was scanned first.
                Assert.EndsWith("\\Wanted\\", folders.First());
                Assert.Equal(3, folders.Count);
                Assert.Null(test.FileRow("b.jpg"));
                Assert.Equal(3, test.Files().Count);
                Assert.Equal(3, FileScannerTask.ProcessedCount);
                Assert.True(progress > 0);
            }
        }
    }
}
