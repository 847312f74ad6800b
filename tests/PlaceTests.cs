/*
 * Checks the upgrade tasks that read GPS positions and mime types into file rows, and
 * PlaceAnalyzeTask, which groups located files into places named from a server's answers. Each
 * test builds a scanned TestLibrary, runs a task through test.Run and reads the rows back. The
 * place tests start a NominatimServer and set its Url into PlaceAnalyzeTask.OSMNominatimServer
 * before each run, because that static setting is shared by every task.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary;
using Xunit;

namespace Ellemex.FileScannerLib.Tests
{
    public class PlaceTests
    {
        [Fact]
        public void GpsGivesJpegPicturesTheirSignedPositionAndMarksEveryFile()
        {
            using (var test = new TestLibrary())
            {
                foreach (var name in new[] { "berlin.jpg", "sydney.jpg", "newyork.jpg", "nogps.jpg" })
                {
                    test.Data(name, name);
                }
                // This file has the same data as berlin.jpg under a png name; it is expected to
                // get no position, so only the jpeg gives one.
                test.Data("berlin.jpg", "berlin-copy.png");
                test.Scan();

                test.Run(new GPSInfoUpgradeTask(test.Library));

                // The values are signed: the southern latitude and the western longitude come out
                // negative. Each is compared to four decimals.
                Assert.Equal(52.52, test.FileRow("berlin.jpg").Latitude.Value, 4);
                Assert.Equal(13.405, test.FileRow("berlin.jpg").Longitude.Value, 4);
                Assert.Equal(-33.8688, test.FileRow("sydney.jpg").Latitude.Value, 4);
                Assert.Equal(-74.006, test.FileRow("newyork.jpg").Longitude.Value, 4);
                Assert.Null(test.FileRow("nogps.jpg").Latitude);
                Assert.Null(test.FileRow("berlin-copy.png").Latitude);
                // Every file is marked, with or without a position.
                Assert.All(test.Files(), file => Assert.True(file.IsGPSInfoUpgraded));

                // The cleared latitude stays null on a second run, since a marked file is not read
                // again.
                test.Library.Invoke(library => library.Entities.File.Single(file => file.FileName == "berlin").Latitude = null, DispatcherPriority.Normal);
                test.Run(new GPSInfoUpgradeTask(test.Library));
                Assert.Null(test.FileRow("berlin.jpg").Latitude);
            }
        }

        [Fact]
        public void MimeFillsTheMimeTypeOfRowsThatHaveNone()
        {
            using (var test = new TestLibrary())
            {
                test.Picture("sea.jpg");
                test.Picture("sand.png");
                test.Scan();
                // A mime type set beforehand must survive, because the task only fills rows that
                // have none.
                test.Library.Invoke(library => library.Entities.File.Single(file => file.FileName == "sand").MimeType = "image/x-kept", DispatcherPriority.Normal);

                test.Run(new MimeTypeUpgradeTask(test.Library));

                Assert.Equal("image/jpeg", test.FileRow("sea.jpg").MimeType);
                Assert.Equal("image/x-kept", test.FileRow("sand.png").MimeType);
            }
        }

        [Fact]
        public void PlacesGroupsLocatedFilesByNearnessAndByTheServersCity()
        {
            using (var test = new TestLibrary())
            using (var server = new NominatimServer())
            {
                foreach (var name in new[] { "berlin.jpg", "berlin-near.jpg", "sydney.jpg", "nogps.jpg" })
                {
                    test.Data(name, name);
                }
                test.Scan();
                test.Run(new GPSInfoUpgradeTask(test.Library));
                PlaceAnalyzeTask.OSMNominatimServer = server.Url;

                test.Run(new PlaceAnalyzeTask(test.Library, 3));

                // berlin and berlin-near fall into one place and sydney into another, with two
                // master rows for the two places.
                Assert.Equal(new[] { "Berlin", "Sydney" }, test.Query(entities => entities.Place.Select(place => place.DisplayName).OrderBy(name => name).ToList()));
                Assert.Equal(new[] { "berlin", "berlin-near" }, FilesOf(test, "Berlin"));
                Assert.Equal(new[] { "sydney" }, FilesOf(test, "Sydney"));
                Assert.Equal(2, test.Query(entities => entities.PlaceFile.Count(placeFile => placeFile.IsMaster)));
                // nogps.jpg is marked too, though it has no position to group.
                Assert.All(test.Files(), file => Assert.True(file.IsPlaceAnalyzed));

                // a master file that is analysed again, with no other file near it, keeps its place
                test.Library.Invoke(library => library.Entities.File.Single(file => file.FileName == "sydney").IsPlaceAnalyzed = false, DispatcherPriority.Normal);
                test.Run(new PlaceAnalyzeTask(test.Library, 3));
                Assert.True(test.FileRow("sydney.jpg").IsPlaceAnalyzed);
                Assert.Equal(new[] { "sydney" }, FilesOf(test, "Sydney"));
                // There are still two places, so analysing again makes no second Sydney.
                Assert.Equal(2, test.Query(entities => entities.Place.Count()));
            }
        }

        [Fact]
        public void PlacesJoinsThePlaceOfTheSameCityAndNamesNewPlacesAfterTheLargestPartTheyHave()
        {
            using (var test = new TestLibrary())
            using (var server = new NominatimServer())
            {
                foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg", "d.jpg" })
                {
                    test.Picture(name);
                }
                test.Scan();
                // Positions are given in file name order: a and b lie close together, c is far
                // away, and d is at zero latitude and longitude. They are written straight into
                // the rows instead of through the GPS task.
                var positions = new[] { Tuple.Create(52.52, 13.405), Tuple.Create(52.60, 13.30), Tuple.Create(-25.34, 131.03), Tuple.Create(0.0, 0.0) };
                test.Library.Invoke(library =>
                {
                    var files = library.Entities.File.OrderBy(file => file.FileName).ToList();
                    for (int index = 0; index < files.Count; index++)
                    {
                        files[index].Latitude = positions[index].Item1;
                        files[index].Longitude = positions[index].Item2;
                    }
                }, DispatcherPriority.Normal);
                PlaceAnalyzeTask.OSMNominatimServer = server.Url;

                test.Run(new PlaceAnalyzeTask(test.Library, 3));

                Assert.Equal(new[] { "a", "b" }, FilesOf(test, "Berlin"));
                Assert.Equal(new[] { "c" }, FilesOf(test, "MacDonnell Region"));
                // d.jpg ends up in no place yet is marked analysed, so two places remain.
                Assert.Equal(2, test.Query(entities => entities.Place.Count()));
                Assert.True(test.FileRow("d.jpg").IsPlaceAnalyzed);
            }
        }

        [Fact]
        public void PlacesLeavesFilesUnmarkedWhenTheServerCannotBeReached()
        {
            using (var test = new TestLibrary())
            {
                test.Data("berlin.jpg", "berlin.jpg");
                test.Scan();
                test.Run(new GPSInfoUpgradeTask(test.Library));
                // The server is disposed before use, so its url leads nowhere. The task must then
                // leave the file unmarked and create no place.
                string url;
                using (var server = new NominatimServer())
                {
                    url = server.Url;
                }
                PlaceAnalyzeTask.OSMNominatimServer = url;

                test.Run(new PlaceAnalyzeTask(test.Library, 3));

                Assert.False(test.FileRow("berlin.jpg").IsPlaceAnalyzed);
                Assert.Empty(test.Query(entities => entities.Place.ToList()));

                // a server setting that is no uri ends the task
                PlaceAnalyzeTask.OSMNominatimServer = url.Substring("http://".Length);
                test.Run(new PlaceAnalyzeTask(test.Library, 3));
                Assert.False(test.FileRow("berlin.jpg").IsPlaceAnalyzed);
            }
        }

        [Fact]
        public void GetDistanceGivesKilometres()
        {
            // Gives kilometres between two points, expected to four decimals; identical points
            // give exactly zero.
            Assert.Equal(27.2216, PlaceAnalyzeTask.GetDistance(52.52, 13.405, 52.3906, 13.0645), 4);
            Assert.Equal(0, PlaceAnalyzeTask.GetDistance(10, 20, 10, 20));
        }

        /// <summary>
        /// Joins Place, PlaceFile and File by their keys, and gives the sorted names of the files
        /// in places with that display name.
        /// </summary>
        private static string[] FilesOf(TestLibrary test, string placeName)
        {
            return test.Query(entities => (from place in entities.Place
                                           where place.DisplayName == placeName
                                           from placeFile in entities.PlaceFile
                                           where placeFile.FKPlace == place.PKPlace
                                           from file in entities.File
                                           where file.PKFile == placeFile.FKFile
                                           select file.FileName).OrderBy(name => name).ToArray());
        }
    }
}
