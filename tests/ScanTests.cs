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
                Assert.Equal("Holiday", sea.EventName);
                Assert.Equal(new Uri(Path.Combine(test.Media, "Holiday/sea.jpg")), sea.Uri);
                Assert.Equal(3, test.Query(entities => entities.FileTag2.Count(row => row.KeyType == 0 && row.IsFolderTagParsed == false)));
                Assert.DoesNotContain(test.Query(entities => entities.Folder.ToList()), folder => folder.FolderName.Contains("Empty") || folder.FolderName.Contains("Docs"));

                test.Open();
                Assert.Equal(sea.Guid, test.FileRow("sea.jpg").Guid);
            }
        }
    }
}
