/*
 * Holds a library's indexed folders in memory and persists them as an XML list in one file.
 * Loading gives each folder the shared Entities, which serialization skips and which Drive needs.
 * Add and Remove change only the list, and SaveChanges rewrites the whole file. Find picks the
 * longest matching folder of a drive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    public interface IIndexedFolder
    {
        Drive Drive { get; }

        IEnumerable<MediaKind> ScannedMediaKinds { get; }
    }

    /// <summary>
    /// A folder of a drive that the library indexes, with the media kinds it takes from it.
    /// </summary>
    public class IndexedFolder : IIndexedFolder
    {
        [XmlIgnore]
        internal Entities Entities { get; set; }

        public long FKDrive { get; set; }

        public string Path { get; set; }

        public List<MediaKind> MediaKinds { get; set; }

        [XmlIgnore]
        public Drive Drive
        {
            // Resolves through Entities, which is set only by Add or by the constructor after
            // loading.
            get { return Entities.FindDrive(FKDrive); }
        }

        [XmlIgnore]
        public IEnumerable<MediaKind> ScannedMediaKinds
        {
            get { return MediaKinds; }
        }
    }

    /// <summary>
    /// The indexed folders of a library, kept in their own file beside the library's.
    /// </summary>
    public class IndexedFolders : IEnumerable<IndexedFolder>
    {
        private readonly Entities entities;
        private readonly string path;
        private readonly List<IndexedFolder> folders = new List<IndexedFolder>();

        internal IndexedFolders(Entities entities, string path)
        {
            this.entities = entities;
            this.path = path;
            if (System.IO.File.Exists(path))
            {
                using (var stream = System.IO.File.OpenRead(path))
                {
                    // Replaces the empty list from the field initializer; when the file is missing
                    // the folder list simply stays empty.
                    folders = (List<IndexedFolder>)new XmlSerializer(typeof(List<IndexedFolder>)).Deserialize(stream);
                }
                // Must follow deserialization: Entities is not in the XML, so without this no
                // loaded folder could look up its Drive.
                folders.ForEach(folder => folder.Entities = entities);
            }
        }

        public IndexedFolder Add(Drive drive, string folderPath, IEnumerable<MediaKind> mediaKinds)
        {
            var folder = new IndexedFolder { Entities = entities, FKDrive = drive.PKDrive, Path = Normalize(folderPath), MediaKinds = mediaKinds.ToList() };
            folders.Add(folder);
            return folder;
        }

        public void Remove(Drive drive, string folderPath)
        {
            // Matches by drive key and normalized path, so every duplicate added earlier is
            // removed too; nothing happens when none matches.
            folders.RemoveAll(folder => folder.FKDrive == drive.PKDrive && folder.Path == Normalize(folderPath));
        }

        public void SaveChanges(bool flag)
        {
            using (var stream = System.IO.File.Create(path))
            {
                new XmlSerializer(typeof(List<IndexedFolder>)).Serialize(stream, folders);
            }
        }

        /// <summary>
        /// The innermost indexed folder of the drive that holds the path.
        /// </summary>
        internal IIndexedFolder Find(Drive drive, string localPath)
        {
            string folderPath = Normalize(localPath);
            // The trailing slash keeps "/music/" from matching a path under "/musicbox/". For
            // folders "/a/" and "/a/b/", the path "/a/b/c" becomes "/a/b/c/", both match, and the
            // longer "/a/b/" wins; with no match the result is null.
            return folders.Where(folder => folder.FKDrive == drive.PKDrive && folderPath.StartsWith(folder.Path, StringComparison.Ordinal))
                .OrderByDescending(folder => folder.Path.Length)
                .FirstOrDefault();
        }

        public IEnumerator<IndexedFolder> GetEnumerator()
        {
            return folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string Normalize(string folderPath)
        {
            // For example "/a//" and "/a" both become "/a/", so stored and searched paths compare
            // as equal strings.
            return folderPath.TrimEnd('/') + "/";
        }
    }
}
