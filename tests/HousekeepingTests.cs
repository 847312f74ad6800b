/*
 * Runs housekeeping tasks on a scanned test library, then checks each task's Count and what is
 * left on disk or in the rows.
 */
using System.IO;
using System.Linq;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class HousekeepingTests
    {
        [Fact]
        public void CleanupDeletesTheStorageFilesOfGuidsThatNoRowHas()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                test.Scan();
                string kept = test.Library.GetThumbnailPath(test.FileRow("sea.jpg").Guid, ThumbnailSize.Large);
                string storage = test.Library.AllFileStorageFolders.Single();
                // Only orphan has the guid-and-size name of a thumbnail whose guid no row has;
                // kept is the path the library gives for a row's guid, and plain has no such name.
                string orphan = Path.Combine(storage, "old", "0f8fad5b-d9cb-469f-a165-70867728950e_128.jpg");
                string plain = Path.Combine(storage, "notes.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(orphan));
                foreach (var path in new[] { kept, orphan, plain })
                {
                    System.IO.File.WriteAllText(path, "x");
                }

                var task = new CleanupTask(test.Library, new LocalFileSystem());
                test.Run(task);

                // One deletion is expected: the orphan goes, while the row's thumbnail and the
                // plain file stay.
                Assert.Equal(1, task.Count);
                Assert.False(System.IO.File.Exists(orphan));
                Assert.True(System.IO.File.Exists(kept));
                Assert.True(System.IO.File.Exists(plain));
            }
        }

        [Fact]
        public void SmallFilesRemovesTheRowsOfFilesUnderTheNewMinimum()
        {
            using (var test = new TestLibrary())
            {
                test.Bytes("small.jpg", 500);
                test.Bytes("large.jpg", 5000);
                test.Bytes("small.wav", 500);
                test.Scan();
                var settings = new FileScannerSettings();
                // This is set after the scan, so all three rows exist. Only images get a minimum,
                // so small.wav at 500 bytes stays, while small.jpg at 500 is under 1000 and goes.
                settings.MinimumSizes[MediaKind.Image] = 1000;

                var task = new DeleteSmallFilesTask(test.Library, settings);
                test.Run(task);

                Assert.Equal(1, task.Count);
                Assert.Equal(new[] { "large.jpg", "small.wav" }, test.Files().Select(file => file.FileName + file.Extension));
                // The count is checked again after test.Open, so the removal must last beyond the
                // task's run.
                test.Open();
                Assert.Equal(2, test.Files().Count);
            }
        }
    }
}
