using System;
using System.Collections.Generic;
using System.IO;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.MediaLibrary
{
    public static class MediaLibraries
    {
        /// <summary>
        /// The library of this computer, set by the host when it opens it.
        /// </summary>
        public static LibraryAdapter LocalLibrary { get; set; }

        /// <summary>
        /// Reports an exception of the media services, which the caller then goes on without.
        /// </summary>
        public static void ProcessSmmException(Exception exception)
        {
            if (exception is SmmException)
            {
                System.Diagnostics.Trace.TraceError("Media service failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// The file extensions that the library takes, with their media kinds.
    /// </summary>
    public static class FileExtensions
    {
        private static readonly Dictionary<string, MediaKind> mediaKinds = new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", MediaKind.Image }, { ".jpeg", MediaKind.Image }, { ".png", MediaKind.Image }, { ".gif", MediaKind.Image },
            { ".bmp", MediaKind.Image }, { ".tif", MediaKind.Image }, { ".tiff", MediaKind.Image },
            { ".mp3", MediaKind.Audio }, { ".wav", MediaKind.Audio }, { ".wma", MediaKind.Audio }, { ".m4a", MediaKind.Audio },
            { ".m4p", MediaKind.Audio }, { ".flac", MediaKind.Audio }, { ".ogg", MediaKind.Audio },
            { ".mp4", MediaKind.Video }, { ".m4v", MediaKind.Video }, { ".mov", MediaKind.Video }, { ".avi", MediaKind.Video },
            { ".wmv", MediaKind.Video }, { ".mkv", MediaKind.Video }, { ".mpg", MediaKind.Video },
        };

        public static MediaKind GuessMediaKindByExtension(string extension)
        {
            MediaKind mediaKind;
            return extension != null && mediaKinds.TryGetValue(extension, out mediaKind) ? mediaKind : MediaKind.None;
        }

        public static ThumbnailExtraction GetThumbnailExtractionMode(this Uri uri)
        {
            return GuessMediaKindByExtension(Path.GetExtension(uri.LocalPath)) == MediaKind.Image ? ThumbnailExtraction.Picture : ThumbnailExtraction.None;
        }

        /// <summary>
        /// Whether the extension, or the extension of the path, is one the library takes.
        /// </summary>
        public static bool IsSupported(this string extensionOrPath)
        {
            return GuessMediaKindByExtension(Path.GetExtension(extensionOrPath)) != MediaKind.None;
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// The library's folder name of a local folder path, without the drive and without a trailing backslash.
        /// </summary>
        public static string GetFolderPathWithoutDrive(string path)
        {
            return LibraryPathHelper.GetFolderNamePart(new Uri(path)).TrimEnd('\\');
        }
    }
}
