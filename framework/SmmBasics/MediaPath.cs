using System;

namespace Ellemex.Framework.SmmBasics
{
    /// <summary>
    /// The place of a media object: a file or folder uri, also made from a windows-style path of a volume.
    /// </summary>
    public class MediaPath
    {
        private readonly Uri uri;

        public MediaPath(Uri uri)
            : this(uri, false)
        {
        }

        public MediaPath(Uri uri, bool isFolder)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            this.uri = uri;
        }

        public MediaPath(VolumeDescriptor volume, string windowsPath, bool isFolder)
            : this(new Uri("file:///" + windowsPath.Replace('\\', '/').TrimStart('/')), isFolder)
        {
        }

        public static MediaPath CreateFromWindowsPath(VolumeDescriptor volume, string windowsPath, bool isFolder)
        {
            return new MediaPath(volume, windowsPath, isFolder);
        }

        /// <summary>
        /// Gives the path with backslashes only, one leading backslash, and a trailing one for a folder.
        /// </summary>
        public static string NormalizeWindowsPath(string windowsPath, bool isFolder)
        {
            string path = "\\" + windowsPath.Replace('/', '\\').Trim('\\');
            return isFolder && path.Length > 1 ? path + "\\" : path;
        }

        public Uri FindUri()
        {
            return uri;
        }
    }

    /// <summary>
    /// Describes the volume of a drive; the drives of this library are local file systems, whose uris start with file://.
    /// </summary>
    public class VolumeDescriptor
    {
        private VolumeDescriptor(string volumeId)
        {
            VolumeId = volumeId;
        }

        public string VolumeId { get; private set; }

        public static VolumeDescriptor Deserialize(string volumeId)
        {
            return new VolumeDescriptor(volumeId);
        }
    }

    public class SmmException : Exception
    {
    }
}
