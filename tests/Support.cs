/*
 * Gives each test its own media library in a new temporary folder, plus helpers that write media
 * files into a media folder beside it, register and scan that folder, run tasks until the
 * scheduler is idle and read the library's entities back. The constructor creates the folders,
 * opens the library and empties the static Whitelist, Backlist and ActiveTasks collections, so
 * nothing from an earlier test carries over; test parallelization is turned off at assembly level
 * because of these shared statics and the static LocalLibrary. Every entity read and write goes
 * through Library.Invoke at Normal dispatcher priority. A second class runs a Python HTTP script
 * on a free loopback port and kills it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.MediaLibrary;
using Xunit;
using File = Ellemex.Framework.MediaLibrary.File;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellemex.FileScannerLib.Tests
{
    /// <summary>
    /// A media library in a new temporary folder, with a folder of media files beside it and the example's way of registering them.
    /// </summary>
    public sealed class TestLibrary : IDisposable
    {
        public TestLibrary()
        {
            // The "N" format gives 32 hex digits without hyphens, so every TestLibrary gets a
            // separate root folder and deleting it touches no other test.
            Root = Path.Combine(Path.GetTempPath(), "fst-" + Guid.NewGuid().ToString("N"));
            Media = Path.Combine(Root, "media");
            Directory.CreateDirectory(Media);
            // Media must exist before the library opens and before any file is registered under
            // it.
            Library = Open();
            FileScannerTask.Whitelist.Clear();
            FileScannerTask.Backlist.Clear();
            // Locking the list while clearing it keeps other code that locks the same list from
            // running in the middle of the clear.
            lock (FolderTagExtensions.ActiveTasks)
            {
                FolderTagExtensions.ActiveTasks.Clear();
            }
        }

        public string Root { get; private set; }

        public string Media { get; private set; }

        public LibraryAdapter Library { get; private set; }

        /// <summary>
        /// Passed to every scanner and update task the tests create, so a test can change it before
        /// calling Scan.
        /// </summary>
        public FileScannerSettings Settings = new FileScannerSettings();

        /// <summary>
        /// Reopens the same library folder and replaces both Library and the process-wide
        /// MediaLibraries.LocalLibrary; tests call it to read back what was saved or to load a
        /// hand-edited Library.xml.
        /// </summary>
        public LibraryAdapter Open()
        {
            Library = new LibraryAdapter(Path.Combine(Root, "library"));
            MediaLibraries.LocalLibrary = Library;
            return Library;
        }

        /// <summary>
        /// Writes a solid-colour bitmap, 40×30 by default. The format is PNG only when the path
        /// ends in lower-case ".png" (ordinal match) and JPEG otherwise. Writing to an existing
        /// path replaces the file, which changes its size and write time.
        /// </summary>
        public string Picture(string relativePath, int width = 40, int height = 30)
        {
            string path = PathOf(relativePath);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }
                bitmap.Save(path, path.EndsWith(".png", StringComparison.Ordinal) ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// The file holds length zero bytes, so its content is not a valid picture whatever its
        /// extension; tests use this for a broken ".jpg" and for ".wav" files.
        /// </summary>
        public string Bytes(string relativePath, int length)
        {
            string path = PathOf(relativePath);
            System.IO.File.WriteAllBytes(path, new byte[length]);
            return path;
        }

        /// <summary>
        /// Copies a prepared file from the "data" folder next to the test binaries; File.Copy
        /// throws if the target already exists.
        /// </summary>
        public string Data(string name, string relativePath)
        {
            string path = PathOf(relativePath);
            System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), path);
            return path;
        }

        /// <summary>
        /// Reuses the first drive whose IsLocalDrive equals !isRemovable, or adds one with VolumeId
        /// "local" or "removable". With no kinds given, the folder is indexed for image, video and
        /// audio. Calling it again for another folder reuses the same drive.
        /// </summary>
        public Drive Register(string folder, bool isRemovable = false, params MediaKind[] kinds)
        {
            return Library.Invoke(mediaLibrary =>
            {
                var drive = mediaLibrary.Entities.Drive.FirstOrDefault(item => item.IsLocalDrive != isRemovable);
                if (drive == null)
                {
                    drive = new Drive { DriveName = "file://", IsLocalDrive = !isRemovable, VolumeId = isRemovable ? "removable" : "local" };
                    mediaLibrary.Entities.AddToDrive(drive);
                }
                mediaLibrary.IndexedFolders.Add(drive, folder, kinds.Any() ? kinds : new[] { MediaKind.Image, MediaKind.Video, MediaKind.Audio });
                return drive;
            }, DispatcherPriority.Normal);
        }

        public Drive Scan(bool isRemovable = false, params MediaKind[] kinds)
        {
            var drive = Register(Media, isRemovable, kinds);
            // The folder URI ends in "/" so that it names the folder itself.
            Run(new FileScannerTask(Library, drive, new Uri(Media + "/"), new LocalFileSystem(), Settings));
            return drive;
        }

        /// <summary>
        /// Every task is added before waiting starts. With no tasks this only waits for work
        /// already queued, such as tasks that code under test scheduled itself. The test fails if
        /// the scheduler is not idle within 120 seconds.
        /// </summary>
        public void Run(params Ellemex.Framework.SmmBasics.Task[] tasks)
        {
            foreach (var task in tasks)
            {
                Library.TaskScheduler.Add(task);
            }
            Assert.True(Library.TaskScheduler.WaitUntilIdle(TimeSpan.FromSeconds(120)), "the tasks did not end");
        }

        public Uri UriOf(string relativePath)
        {
            // Goes through PathOf, so as a side effect the parent folder is created.
            return new Uri(PathOf(relativePath));
        }

        public List<File> Files()
        {
            // Rows are sorted by FileName, which excludes the extension.
            return Library.Invoke(mediaLibrary => mediaLibrary.Entities.File.OrderBy(file => file.FileName).ToList(), DispatcherPriority.Normal);
        }

        public File FileRow(string name)
        {
            // Matches on name plus extension, e.g. "sea" + ".jpg". Returns null when no row
            // matches and throws when two rows do.
            return Files().SingleOrDefault(file => file.FileName + file.Extension == name);
        }

        public T Query<T>(Func<Entities, T> query)
        {
            return Library.Invoke(mediaLibrary => query(mediaLibrary.Entities), DispatcherPriority.Normal);
        }

        public List<string> TagsOf(string name, TagKind kind)
        {
            var file = FileRow(name);
            // Joins the file's TagFile links to Tag rows of the given kind and returns the tag
            // names sorted. A name that FileRow cannot find makes file null and the query throws.
            return Query(entities => (from link in entities.TagFile
                                      where link.FKFile == file.PKFile
                                      from tag in entities.Tag
                                      where tag.PKTag == link.FKTag && tag.Kind == kind
                                      select tag.Name).OrderBy(tag => tag).ToList());
        }

        private string PathOf(string relativePath)
        {
            string path = Path.Combine(Media, relativePath);
            // Creating the directory here lets callers write nested paths such as
            // "Holiday/Beach/sand.jpg" straight away.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        public void Dispose()
        {
            // The wait's result is not checked; it gives running tasks up to 30 seconds to release
            // files before the folder is deleted.
            Library.TaskScheduler.WaitUntilIdle(TimeSpan.FromSeconds(30));
            try
            {
                // An IOException, for example from a file that is still open, is swallowed so
                // cleanup does not fail the test; other exceptions propagate.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The Nominatim stand-in of stubs/nominatim, started on a free loopback port.
    /// </summary>
    public sealed class NominatimServer : IDisposable
    {
        private readonly Process process;

        public NominatimServer()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // so the script can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The script path is four levels above the test binaries' folder; the port is passed
            // as the script's only argument.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/nominatim/server.py"));
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script writes its first line to standard output, so Url is only
            // handed out once the script has started.
            process.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port;
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            // Waiting for exit makes sure the process is gone before the next test starts.
            process.Kill();
            process.WaitForExit();
        }
    }
}
