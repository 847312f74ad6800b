using System;
using System.Collections.Generic;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// The id of a media object: the id of its folder and its plain (unescaped) base name.
    /// </summary>
    public class MediaObjectId
    {
        public MediaObjectId(long folderId, string baseName)
        {
            FolderId = folderId;
            BaseName = baseName;
        }

        public long FolderId { get; private set; }

        public string BaseName { get; private set; }

        public override string ToString()
        {
            return FolderId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + BaseName;
        }
    }

    public interface IPropertyKey
    {
    }

    public interface IGeneralMetadata
    {
        bool HasProperty(IPropertyKey key);

        object TryGetObject(IPropertyKey key);
    }

    public interface IObjectMetadata
    {
        IGeneralMetadata GeneralMetadata { get; }
    }

    public enum PredefinedPropertyKey
    {
        FileTags,
        MimeType,
        ExifGPSLatitude,
        ExifGPSLatitudeRef,
        ExifGPSLongitude,
        ExifGPSLongitudeRef,
    }

    public static class PropertyKeyFactory
    {
        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            return new PropertyKey(key.ToString());
        }

        public static IPropertyKey CreateFromCustomKey(string key)
        {
            return new PropertyKey(key);
        }
    }

    /// <summary>
    /// A property key, equal to every other key of the same name.
    /// </summary>
    public sealed class PropertyKey : IPropertyKey
    {
        public PropertyKey(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as PropertyKey;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    /// <summary>
    /// How the global metadata store (GMDS) may be updated while metadata is read.
    /// </summary>
    public enum GmdsUpdate
    {
        None,
        Never,
        CreateOnDemand,
        UpdateOnly,
        Full,
        GeneralMetadata,
        ThumbnailProperties,
    }

    public enum ThumbnailSize
    {
        Small = 128,
        Size128 = 128,
        Large = 256,
        Size256 = 256,
    }

    public interface IGlobalThumbnailProvider
    {
        bool CreateThumbnails(ThumbnailQuery query);

        void ThumbnailsUpdatedFromOutside(MediaObjectId mediaObjectId, DateTime modificationTime);

        IEnumerable<MediaPath> GetThumbnailPaths(MediaObjectId mediaObjectId, IEnumerable<ThumbnailSize> thumbnailSizes);
    }
}

namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    [Flags]
    public enum GtnpCourse
    {
        None = 0,
        WasNotCreatedExtractorFailed = 1,
        WasNotCreatedTooSmall = 2,
    }

    /// <summary>
    /// How a thumbnail is extracted from a file: decoded from a picture, or not at all.
    /// </summary>
    public enum ThumbnailExtraction
    {
        None,
        Picture,
    }

    public class ThumbnailQuery
    {
        public ThumbnailQuery(MediaObjectId mediaObjectId, DateTime modificationTime, IEnumerable<ThumbnailSize> thumbnailSizes, GmdsUpdate gmdsUpdate, ThumbnailExtraction extractionMode)
        {
            MediaObjectId = mediaObjectId;
            ModificationTime = modificationTime;
            ThumbnailSizes = thumbnailSizes;
            ExtractionMode = extractionMode;
        }

        public MediaObjectId MediaObjectId { get; private set; }

        public DateTime ModificationTime { get; private set; }

        public IEnumerable<ThumbnailSize> ThumbnailSizes { get; private set; }

        public ThumbnailExtraction ExtractionMode { get; private set; }

        /// <summary>
        /// Why the thumbnails were not created, set by the provider.
        /// </summary>
        public GtnpCourse Course { get; set; }
    }
}
