using System;
using System.Linq;
using System.Linq.Expressions;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    /// <summary>
    /// Writes exceptions that the library caught to the trace listeners.
    /// </summary>
    public sealed class MHStackTrace
    {
        private static readonly MHStackTrace instance = new MHStackTrace();

        private MHStackTrace()
        {
        }

        public static MHStackTrace Instance
        {
            get { return instance; }
        }

        public void Trace(Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning("{0}: {1}", exception.GetType().Name, exception);
        }
    }

    /// <summary>
    /// Turns uris into the parts that the library stores: windows-style folder names with a trailing backslash
    /// below the drive, and file names and extensions as they appear in the uri.
    /// </summary>
    public static class LibraryPathHelper
    {
        public static string GetFolderNamePart(Uri uri)
        {
            string path = uri.AbsolutePath;
            // a windows drive letter belongs to the drive, not to the folder
            if (path.Length > 2 && path[2] == ':')
            {
                path = path.Substring(3);
            }
            return "\\" + path.Replace('/', '\\').Trim('\\') + (path.Trim('/').Length > 0 ? "\\" : string.Empty);
        }

        public static string GetFolderNamePart(string driveName, Uri uri)
        {
            string path = uri.AbsoluteUri;
            if (!path.StartsWith(driveName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The uri " + uri + " is not on the drive " + driveName);
            }
            return GetFolderNamePart(new Uri("file:///" + path.Substring(driveName.Length).TrimStart('/')));
        }

        public static string GetFileNamePart(Uri uri)
        {
            string name = uri.Segments.Last();
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        public static string GetExtensionPart(Uri uri)
        {
            string name = uri.Segments.Last();
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(dot) : string.Empty;
        }
    }

    public static class ObjectQueryExtensions
    {
        /// <summary>
        /// Asks for the navigation path to be loaded with the query; the store holds every entity in memory, so it always is.
        /// </summary>
        public static IQueryable<T> Expand<T>(this IQueryable<T> query, Expression<Func<T, object>> path)
        {
            return query;
        }
    }
}
