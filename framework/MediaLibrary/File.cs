/*
 * A file row of the library: its stored names and metadata, with the parent folder found by
 * FKFolder through the store's Context. Two flags, IsGPSInfoUpgraded and IsPlaceAnalyzed, are
 * packed as bits into the nullable StateInternal, which is the value that gets serialized.
 * Thumbnails are made through the global thumbnail provider. A re-read of the source runs
 * SourceUpdating and then SourceUpdated, which removes the thumbnails when the file has changed.
 */
using System;
using System.Xml.Serialization;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary
{
    public class File : Entity
    {
        /// <summary>
        /// Bits of StateInternal. Starting from null, setting IsPlaceAnalyzed gives 256, then
        /// setting IsGPSInfoUpgraded gives 384, and clearing it again gives 256.
        /// </summary>
        private const int GPSInfoUpgradedBit = 128;
        private const int PlaceAnalyzedBit = 256;

        /// <summary>
        /// Used only while the file is in no store.
        /// </summary>
        private Folder folder;

        public long PKFile { get; set; }

        public long FKFolder { get; set; }

        public string FileName { get; set; }

        public string Extension { get; set; }

        public long FileSize { get; set; }

        public DateTime FileModificationTime { get; set; }

        public DateTime FileCreationTime { get; set; }

        public DateTime DateAdded { get; set; }

        /// <summary>
        /// The lowercase form of MediaType; CreateFile and UpdateMetadataFrom keep the two in step.
        /// </summary>
        public string MediaKindString { get; set; }

        public string MediaType { get; set; }

        public string MimeType { get; set; }

        public string Title { get; set; }

        public string EventName { get; set; }

        public string Guid { get; set; }

        public ThumbnailState ThumbnailState { get; set; }

        public FileErrorState ErrorState { get; set; }

        /// <summary>
        /// Null reads as 0, so every flag starts false.
        /// </summary>
        public int? StateInternal { get; set; }

        public bool? IsHidden { get; set; }

        public bool IsFileBackedUp { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        [XmlIgnore]
        public MediaKind MediaKind
        {
            // Parses MediaType on each call. Aliases mean "Photo" and "Image" both give value 3; a
            // null or unknown MediaType throws.
            get { return (MediaKind)Enum.Parse(typeof(MediaKind), MediaType); }
        }

        [XmlIgnore]
        public bool IsGPSInfoUpgraded
        {
            get { return GetState(GPSInfoUpgradedBit); }
            set { SetState(GPSInfoUpgradedBit, value); }
        }

        [XmlIgnore]
        public bool IsPlaceAnalyzed
        {
            get { return GetState(PlaceAnalyzedBit); }
            set { SetState(PlaceAnalyzedBit, value); }
        }

        /// <summary>
        /// Whether the file's source is being read again; set by <see cref="SourceUpdating"/> until <see cref="SourceUpdated"/>.
        /// </summary>
        [XmlIgnore]
        public bool IsSourceUpdating { get; private set; }

        [XmlIgnore]
        public Folder Folder
        {
            // While attached, the folder is looked up by FKFolder, so the value given to the
            // setter is ignored.
            get { return Context == null ? folder : Context.FindFolder(FKFolder); }
            set
            {
                folder = value;
                // Keeps the key in step; null gives key 0.
                FKFolder = value == null ? 0 : value.PKFolder;
            }
        }

        [XmlIgnore]
        public Uri Uri
        {
            // Drive name, folder name, file name and extension joined as they are stored; this
            // needs the folder and its drive to be reachable.
            get { return new Uri(Folder.Drive.DriveName + Folder.FolderName + FileName + Extension); }
        }

        public static File CreateFile(long pKFile, long fKFolder, string fileName, string extension, long fileSize, DateTime fileModificationTime, DateTime fileCreationTime, string mediaKindString, string eventName, string guid, DateTime dateAdded)
        {
            // mediaKindString is stored as given in MediaType and in lowercase in MediaKindString.
            // ThumbnailState keeps its default of 0, NoThumbnail.
            return new File
            {
                PKFile = pKFile,
                FKFolder = fKFolder,
                FileName = fileName,
                Extension = extension,
                FileSize = fileSize,
                FileModificationTime = fileModificationTime,
                FileCreationTime = fileCreationTime,
                MediaType = mediaKindString,
                MediaKindString = mediaKindString.ToLowerInvariant(),
                EventName = eventName,
                Guid = guid,
                DateAdded = dateAdded,
                IsHidden = false,
            };
        }

        public static MediaObjectId GetMediaObjectId(File file, long mediaObjectFolderId, bool isNamePlain)
        {
            string baseName = file.FileName + file.Extension;
            // When names are not stored plain, the base name is unescaped first; for example,
            // "a%20b.jpg" becomes "a b.jpg".
            return MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(mediaObjectFolderId, isNamePlain ? baseName : Uri.UnescapeDataString(baseName));
        }

        public void UpdateMetadataFrom(MetadataProvider metadata)
        {
            FileSize = metadata.FileSize;
            FileModificationTime = metadata.ModificationTime;
            FileCreationTime = metadata.CreationTime;
            // A kind of Image gives MediaType "Image" and MediaKindString "image".
            MediaType = metadata.MediaKind.ToString();
            MediaKindString = MediaType.ToLowerInvariant();
        }

        /// <summary>
        /// Makes the thumbnails of the file through the global thumbnail provider and answers the new state.
        /// </summary>
        public ThumbnailState UpdateThumbnail(MediaObjectId mediaObjectId, ThumbnailExtraction extractionMode)
        {
            // A file without an extension is rejected before the mode is checked, and
            // ThumbnailExtraction.None makes no thumbnails.
            if (string.IsNullOrEmpty(Extension))
            {
                return ThumbnailState.NoFileExtension;
            }
            if (extractionMode == ThumbnailExtraction.None)
            {
                return ThumbnailState.Unknown;
            }

            // Asks for both the large and the small size; the state is Available only when the
            // provider reports success.
            var query = new ThumbnailQuery(mediaObjectId, FileModificationTime, new[] { ThumbnailSize.Large, ThumbnailSize.Small }, GmdsUpdate.ThumbnailProperties, extractionMode);
            return MediaLibrary.GlobalThumbnailProvider.CreateThumbnails(query) ? ThumbnailState.Available : ThumbnailState.FailedToCreateThumbnail;
        }

        public void SourceUpdating()
        {
            IsSourceUpdating = true;
        }

        /// <summary>
        /// Takes the file's metadata again (read from the file when none is given); a changed file loses its thumbnails.
        /// </summary>
        public void SourceUpdated(MediaLibrary mediaLibrary, SourceUpdatedOptions options, MediaObjectId mediaObjectId, MetadataProvider metadata)
        {
            try
            {
                // When no metadata is given, it is read from the file's Uri.
                metadata = metadata ?? MetadataProvider.Create(Uri);
                // Compared before UpdateMetadataFrom overwrites the stored time and size. A change
                // in either one drops the stream thumbnails and sets the state back to
                // NoThumbnail.
                if (metadata.ModificationTime != FileModificationTime || metadata.FileSize != FileSize)
                {
                    Ellemex.MediaLibrary.SmmComponents.GlobalStreamThumbnailProvider.Delete(mediaObjectId);
                    ThumbnailState = ThumbnailState.NoThumbnail;
                }
                UpdateMetadataFrom(metadata);
            }
            finally
            {
                // Cleared even when reading the metadata throws, so the flag does not stay set.
                IsSourceUpdating = false;
            }
        }

        private bool GetState(int bit)
        {
            return ((StateInternal ?? 0) & bit) != 0;
        }

        private void SetState(int bit, bool value)
        {
            // Sets or clears one bit and keeps the others; null counts as 0.
            StateInternal = value ? (StateInternal ?? 0) | bit : (StateInternal ?? 0) & ~bit;
        }
    }
}
