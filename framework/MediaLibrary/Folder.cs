/*
 * Entity types other than File: folders and drives, which navigate through the store's Context,
 * and the rows for tags, playlists, configuration and places. While in a store, a Folder finds its
 * drive by key; while detached, it returns the object given to its setter. Place.AddFile marks the
 * first file of each place as its master.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// A folder of a drive; its name is the windows-style path below the drive, with a trailing backslash.
    /// </summary>
    public class Folder : Entity
    {
        /// <summary>
        /// Used only while the folder is in no store.
        /// </summary>
        private Drive drive;

        public long PKFolder { get; set; }

        public long FKDrive { get; set; }

        public string FolderName { get; set; }

        public long MediaObjectFolderId { get; set; }

        [XmlIgnore]
        public Drive Drive
        {
            // While attached, the drive is looked up by FKDrive.
            get { return Context == null ? drive : Context.FindDrive(FKDrive); }
            set
            {
                drive = value;
                // Keeps the key in step; null gives 0.
                FKDrive = value == null ? 0 : value.PKDrive;
            }
        }

        [XmlIgnore]
        public IEnumerable<File> Files
        {
            // Needs the folder to be in a store, because the files come from Context.
            get { return Context.FilesOf(this); }
        }

        public File GetFile(Uri fileUri)
        {
            // Compares name plus extension, ignoring case, so "A.JPG" finds a stored "a.jpg".
            string name = LibraryPathHelper.GetFileNamePart(fileUri) + LibraryPathHelper.GetExtensionPart(fileUri);
            return Files.FirstOrDefault(file => string.Equals(file.FileName + file.Extension, name, StringComparison.OrdinalIgnoreCase));
        }

        public static Folder GetFolder(Entities entities, long pKFolder)
        {
            return entities.FindFolder(pKFolder);
        }

        public static void DeleteFolder(MediaLibrary mediaLibrary, Folder folder)
        {
            // DeleteObject also removes the folder's files and their rows.
            mediaLibrary.Entities.DeleteObject(folder);
        }

        public static Folder CreateFolder(long pKFolder, long fKDrive, string folderName, long mediaObjectFolderId)
        {
            // The folder is only built; it is not added to any store.
            return new Folder { PKFolder = pKFolder, FKDrive = fKDrive, FolderName = folderName, MediaObjectFolderId = mediaObjectFolderId };
        }
    }

    /// <summary>
    /// A drive of the library. Its name and a folder name give the folder's uri.
    /// </summary>
    public class Drive : Entity
    {
        public long PKDrive { get; set; }

        public string DriveName { get; set; }

        public bool IsLocalDrive { get; set; }

        public string VolumeId { get; set; }

        [XmlIgnore]
        public VolumeDescriptor Volume
        {
            // Parsed from VolumeId on each access.
            get { return VolumeDescriptor.Deserialize(VolumeId); }
        }

        [XmlIgnore]
        public IEnumerable<Folder> Folders
        {
            get { return Context.FoldersOf(this); }
        }

        /// <summary>
        /// The folder of that name and every folder below it.
        /// </summary>
        public IEnumerable<Folder> GetFoldersRecursive(string folderName)
        {
            // A prefix match: because folder names end in a backslash, "\a\" matches "\a\" and
            // "\a\b\", but not "\ab\".
            return Folders.Where(folder => folder.FolderName.StartsWith(folderName, StringComparison.Ordinal));
        }

        public Folder GetFolder(string folderName)
        {
            // Exact, case-sensitive match.
            return Folders.FirstOrDefault(folder => folder.FolderName == folderName);
        }
    }

    public class FileTag2 : Entity
    {
        /// <summary>
        /// One of the RefColumnType values, for example File (0) or UserTags (2).
        /// </summary>
        public int KeyType { get; set; }

        public long PrimaryKey { get; set; }

        public bool? IsFolderTagParsed { get; set; }

        public bool IsUserTagParsed { get; set; }
    }

    public class TagFile : Entity
    {
        public long FKTag { get; set; }

        public long FKFile { get; set; }
    }

    public class Playlist : Entity
    {
        public long PKPlaylist { get; set; }

        public string Name { get; set; }

        public int TypeAsNumber { get; set; }
    }

    public class PlaylistFile : Entity
    {
        public long FKPlaylist { get; set; }

        public long FKFile { get; set; }
    }

    public class Configuration : Entity
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class Place : Entity
    {
        public long PKPlace { get; set; }

        public string DisplayName { get; set; }

        public string OriginalName { get; set; }

        public string CountryCode { get; set; }

        public string Country { get; set; }

        public string State { get; set; }

        public string StateDistrict { get; set; }

        public string Region { get; set; }

        public string County { get; set; }

        public string City { get; set; }

        /// <summary>
        /// Puts the file into the place; the first file of a place is its master.
        /// </summary>
        public void AddFile(long pKFile)
        {
            // Checked before the new row is added, so the first file of a place gets IsMaster true
            // and every later file gets false.
            bool isFirst = !Context.PlaceFile.Any(item => item.FKPlace == PKPlace);
            Context.AddToPlaceFile(new PlaceFile { FKPlace = PKPlace, FKFile = pKFile, IsMaster = isFirst });
        }

        /// <summary>
        /// Adds the place to the store, which assigns PKPlace. DisplayName and OriginalName both
        /// start as the given name.
        /// </summary>
        public static Place CreatePlace(Entities entities, string city, string county, string region, string stateDistrict, string state, string country, string countryCode, string placeName)
        {
            var place = new Place
            {
                City = city,
                County = county,
                Region = region,
                StateDistrict = stateDistrict,
                State = state,
                Country = country,
                CountryCode = countryCode,
                DisplayName = placeName,
                OriginalName = placeName,
            };
            entities.AddToPlace(place);
            return place;
        }
    }

    public class PlaceFile : Entity
    {
        public long FKPlace { get; set; }

        public long FKFile { get; set; }

        public bool IsMaster { get; set; }

        public static void Delete(PlaceFile placeFile)
        {
            // Goes through the row's own Context, so the row must be in a store.
            placeFile.Context.DeleteObject(placeFile);
        }
    }
}
