/*
 * Keeps every entity set of the media library as an in-memory list and writes all of them to one
 * XML file. Readers get copies through the IQueryable properties. The AddTo methods set the
 * entity's Context and, for types with a key, assign the next key. DeleteObject removes an entity
 * together with the rows that point at it. Load restores every entity's Context, which is not
 * serialized, and Save writes a new file before it replaces the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// The media library's store: its entity sets, held in memory and written to one XML file.
    /// </summary>
    public class Entities
    {
        /// <summary>
        /// Replaced as a whole by Load.
        /// </summary>
        private Sets sets = new Sets();

        /// <summary>
        /// Each access builds a new copy of the list, so results do not see later changes.
        /// </summary>
        public IQueryable<Drive> Drive { get { return Query(sets.Drive); } }

        public IQueryable<Folder> Folder { get { return Query(sets.Folder); } }

        public IQueryable<File> File { get { return Query(sets.File); } }

        public IQueryable<FileTag2> FileTag2 { get { return Query(sets.FileTag2); } }

        public IQueryable<Tag> Tag { get { return Query(sets.Tag); } }

        public IQueryable<TagFile> TagFile { get { return Query(sets.TagFile); } }

        public IQueryable<Playlist> Playlist { get { return Query(sets.Playlist); } }

        public IQueryable<PlaylistFile> PlaylistFile { get { return Query(sets.PlaylistFile); } }

        public IQueryable<Configuration> Configuration { get { return Query(sets.Configuration); } }

        public IQueryable<Place> Place { get { return Query(sets.Place); } }

        public IQueryable<PlaceFile> PlaceFile { get { return Query(sets.PlaceFile); } }

        public void AddToDrive(Drive drive)
        {
            // The key is computed after the drive is in the list, so the maximum is never taken
            // over an empty list. With existing keys 1 and 2, a new drive with key 0 gets 3; the
            // first drive gets 1.
            drive.PKDrive = Add(sets.Drive, drive, sets.Drive.Select(item => item.PKDrive));
        }

        public void AddToFolder(Folder folder)
        {
            folder.PKFolder = Add(sets.Folder, folder, sets.Folder.Select(item => item.PKFolder));
        }

        public void AddToFile(File file)
        {
            file.PKFile = Add(sets.File, file, sets.File.Select(item => item.PKFile));
        }

        internal void AddToFileTag2(FileTag2 fileTag)
        {
            // Rows without a key of their own: the 0 that Add returns is dropped.
            Add(sets.FileTag2, fileTag, null);
        }

        internal void AddToTag(Tag tag)
        {
            tag.PKTag = Add(sets.Tag, tag, sets.Tag.Select(item => item.PKTag));
        }

        internal void AddToTagFile(TagFile tagFile)
        {
            Add(sets.TagFile, tagFile, null);
        }

        internal void AddToConfiguration(Configuration configuration)
        {
            Add(sets.Configuration, configuration, null);
        }

        internal void AddToPlace(Place place)
        {
            place.PKPlace = Add(sets.Place, place, sets.Place.Select(item => item.PKPlace));
        }

        internal void AddToPlaceFile(PlaceFile placeFile)
        {
            Add(sets.PlaceFile, placeFile, null);
        }

        /// <summary>
        /// Removes an entity, with the rows that point at it: a folder's files, a file's tags, places and playlist entries.
        /// </summary>
        public void DeleteObject(object entity)
        {
            // A folder's files are deleted first, each through DeleteObject so that their rows go
            // too. ToList takes a copy because each deletion changes sets.File.
            var folder = entity as Folder;
            if (folder != null)
            {
                foreach (var file in sets.File.Where(item => item.FKFolder == folder.PKFolder).ToList())
                {
                    DeleteObject(file);
                }
            }

            var deletedFile = entity as File;
            if (deletedFile != null)
            {
                long key = deletedFile.PKFile;
                // FileTag2 rows are matched on PrimaryKey alone, whatever their KeyType.
                Remove(sets.FileTag2, item => item.PrimaryKey == key);
                Remove(sets.TagFile, item => item.FKFile == key);
                Remove(sets.PlaceFile, item => item.FKFile == key);
                Remove(sets.PlaylistFile, item => item.FKFile == key);
            }

            // Throws InvalidCastException for anything that is not an Entity. Every list is tried,
            // and lists that do not hold the entity are left unchanged.
            var entityBase = (Entity)entity;
            foreach (var list in sets.All)
            {
                list.Remove(entityBase);
            }
            // With no Context, the entity reports EntityState Detached.
            entityBase.Context = null;
        }

        internal static Entities Load(string path)
        {
            var entities = new Entities();
            // A missing file gives an empty store.
            if (System.IO.File.Exists(path))
            {
                using (var stream = System.IO.File.OpenRead(path))
                {
                    entities.sets = (Sets)new XmlSerializer(typeof(Sets)).Deserialize(stream);
                }
                // Context is XmlIgnore, so every loaded entity is attached to this store by hand.
                foreach (Entity entity in entities.sets.All.SelectMany(list => list.Cast<Entity>()))
                {
                    entity.Context = entities;
                }
            }
            return entities;
        }

        internal void Save(string path)
        {
            // Serializes to a ".new" file first, so a failure while writing leaves the existing
            // library file untouched.
            string temporaryPath = path + ".new";
            using (var stream = System.IO.File.Create(temporaryPath))
            {
                new XmlSerializer(typeof(Sets)).Serialize(stream, sets);
            }
            // The old file is deleted first, because File.Move fails when the target already
            // exists.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            System.IO.File.Move(temporaryPath, path);
        }

        private static IQueryable<T> Query<T>(List<T> list)
        {
            // a copy, so that callers may change the store while they go through a result
            return list.ToList().AsQueryable();
        }

        /// <summary>
        /// Attaches the entity and appends it, then returns the largest key plus one. The key
        /// sequence is read only after the append, since Select is lazy; null keys give 0.
        /// </summary>
        private long Add<T>(List<T> list, T entity, IEnumerable<long> keys) where T : Entity
        {
            entity.Context = this;
            list.Add(entity);
            return keys == null ? 0 : keys.Max() + 1;
        }

        private void Remove<T>(List<T> list, Predicate<T> match) where T : Entity
        {
            // Detaches the matching entities before removing them, so they report Detached
            // afterwards.
            foreach (var entity in list.FindAll(match))
            {
                entity.Context = null;
            }
            list.RemoveAll(match);
        }

        /// <summary>
        /// Unlike the query properties, this and FoldersOf are lazy views of the live lists, not
        /// copies.
        /// </summary>
        internal IEnumerable<File> FilesOf(Folder folder)
        {
            return sets.File.Where(item => item.FKFolder == folder.PKFolder);
        }

        internal IEnumerable<Folder> FoldersOf(Drive drive)
        {
            return sets.Folder.Where(item => item.FKDrive == drive.PKDrive);
        }

        internal Folder FindFolder(long key)
        {
            return sets.Folder.FirstOrDefault(item => item.PKFolder == key);
        }

        internal Drive FindDrive(long key)
        {
            return sets.Drive.FirstOrDefault(item => item.PKDrive == key);
        }

        /// <summary>
        /// The entity sets as they are written to the library file.
        /// </summary>
        public class Sets
        {
            /// <summary>
            /// Public fields, so that XmlSerializer writes and reads each list.
            /// </summary>
            public List<Drive> Drive = new List<Drive>();
            public List<Folder> Folder = new List<Folder>();
            public List<File> File = new List<File>();
            public List<FileTag2> FileTag2 = new List<FileTag2>();
            public List<Tag> Tag = new List<Tag>();
            public List<TagFile> TagFile = new List<TagFile>();
            public List<Playlist> Playlist = new List<Playlist>();
            public List<PlaylistFile> PlaylistFile = new List<PlaylistFile>();
            public List<Configuration> Configuration = new List<Configuration>();
            public List<Place> Place = new List<Place>();
            public List<PlaceFile> PlaceFile = new List<PlaceFile>();

            /// <summary>
            /// Every list in one sequence, used by DeleteObject and Load. It is internal and
            /// read-only, so it is not part of the XML.
            /// </summary>
            internal IEnumerable<System.Collections.IList> All
            {
                get
                {
                    return new System.Collections.IList[] { Drive, Folder, File, FileTag2, Tag, TagFile, Playlist, PlaylistFile, Configuration, Place, PlaceFile };
                }
            }
        }
    }

    /// <summary>
    /// An entity of the store; it knows the store that holds it.
    /// </summary>
    public abstract class Entity
    {
        /// <summary>
        /// Not serialized; Load and Add set it, while DeleteObject and Remove clear it.
        /// </summary>
        [XmlIgnore]
        internal Entities Context { get; set; }

        [XmlIgnore]
        public System.Data.EntityState EntityState
        {
            // Only two states arise: Detached without a store, and Unchanged with one.
            get { return Context == null ? System.Data.EntityState.Detached : System.Data.EntityState.Unchanged; }
        }
    }
}
