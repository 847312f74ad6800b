using System.Collections.Generic;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Maps folder paths to media object ids and back; a folder's id is a hash of its path, so it stays the same in every process.
    /// </summary>
    public class ObjectIdPathMapper
    {
        private readonly Dictionary<long, string> folderPaths = new Dictionary<long, string>();

        public MediaObjectId GetObjectId(MediaPath mediaPath)
        {
            string path = mediaPath.FindUri().LocalPath.TrimEnd('/') + "/";
            ulong hash = 14695981039346656037;
            foreach (char c in path)
            {
                hash = (hash ^ c) * 1099511628211;
            }
            long folderId = (long)(hash >> 1) | 1;
            lock (folderPaths)
            {
                folderPaths[folderId] = path;
            }
            return new MediaObjectId(folderId, null);
        }

        public MediaObjectId GetObjectIdFromWindowsBaseName(long mediaObjectFolderId, string windowsBaseName)
        {
            return new MediaObjectId(mediaObjectFolderId, windowsBaseName);
        }

        /// <summary>
        /// The local path of a file's id, or null when its folder is not known.
        /// </summary>
        public string GetPath(MediaObjectId mediaObjectId)
        {
            string folderPath;
            lock (folderPaths)
            {
                return folderPaths.TryGetValue(mediaObjectId.FolderId, out folderPath) ? folderPath + mediaObjectId.BaseName : null;
            }
        }
    }
}
