using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Library;
using MetadataExtractor;
using MetadataExtractor.Formats.FileType;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Wav;

namespace Ellemex.MediaLibrary.SmmComponents
{
    /// <summary>
    /// Reads the metadata of files (MIME type, EXIF GPS position, keywords, audio formats) with MetadataExtractor,
    /// and keeps what it read for as long as a file keeps its modification time.
    /// </summary>
    public static class GlobalMetadataProvider
    {
        internal static readonly IPropertyKey AudioStreamsKey = PropertyKeyFactory.CreateFromCustomKey("AudioStreams");
        private static readonly Dictionary<string, Tuple<DateTime, ObjectMetadata>> store = new Dictionary<string, Tuple<DateTime, ObjectMetadata>>();

        /// <summary>
        /// Gives the asked properties that the file has; with <see cref="GmdsUpdate.Never"/> only what was read before.
        /// </summary>
        public static IObjectMetadata GetMetadata(MediaPath mediaPath, IEnumerable<IPropertyKey> keys, DateTime modificationTime, GmdsUpdate update)
        {
            string path = mediaPath.FindUri().LocalPath;
            Tuple<DateTime, ObjectMetadata> entry;
            lock (store)
            {
                store.TryGetValue(path, out entry);
            }
            if (update != GmdsUpdate.Never && (entry == null || entry.Item1 != modificationTime))
            {
                entry = Tuple.Create(modificationTime, Read(path));
                lock (store)
                {
                    store[path] = entry;
                }
            }

            var metadata = new ObjectMetadata();
            if (entry != null)
            {
                foreach (var key in keys.Where(entry.Item2.HasProperty))
                {
                    metadata.Properties[key] = entry.Item2.TryGetObject(key);
                }
            }
            return metadata;
        }

        private static ObjectMetadata Read(string path)
        {
            var metadata = new ObjectMetadata();
            IReadOnlyList<MetadataExtractor.Directory> directories;
            try
            {
                directories = ImageMetadataReader.ReadMetadata(path);
            }
            catch (ImageProcessingException)
            {
                // a format that MetadataExtractor does not know has no metadata
                return metadata;
            }

            var fileType = directories.OfType<FileTypeDirectory>().FirstOrDefault();
            if (fileType != null && fileType.ContainsTag(FileTypeDirectory.TagDetectedFileMimeType))
            {
                metadata.Set(PredefinedPropertyKey.MimeType, fileType.GetString(FileTypeDirectory.TagDetectedFileMimeType));
            }

            var gps = directories.OfType<GpsDirectory>().FirstOrDefault();
            if (gps != null)
            {
                SetDegrees(metadata, gps, GpsDirectory.TagLatitude, GpsDirectory.TagLatitudeRef, PredefinedPropertyKey.ExifGPSLatitude, PredefinedPropertyKey.ExifGPSLatitudeRef);
                SetDegrees(metadata, gps, GpsDirectory.TagLongitude, GpsDirectory.TagLongitudeRef, PredefinedPropertyKey.ExifGPSLongitude, PredefinedPropertyKey.ExifGPSLongitudeRef);
            }

            var keywords = directories.OfType<IptcDirectory>()
                .SelectMany(iptc => iptc.GetStringArray(IptcDirectory.TagKeywords) ?? new string[0])
                .Distinct().ToArray();
            if (keywords.Any())
            {
                metadata.Set(PredefinedPropertyKey.FileTags, keywords);
            }

            var audioStreams = directories.OfType<WavFormatDirectory>().Select(wav => wav.GetDescription(WavFormatDirectory.TagFormat)).Where(format => format != null).ToArray();
            if (audioStreams.Any())
            {
                metadata.Properties[AudioStreamsKey] = audioStreams;
            }
            return metadata;
        }

        // degrees, minutes and seconds as unsigned degrees, with the N/S/E/W reference beside them
        private static void SetDegrees(ObjectMetadata metadata, GpsDirectory gps, int valueTag, int referenceTag, PredefinedPropertyKey valueKey, PredefinedPropertyKey referenceKey)
        {
            var parts = gps.GetRationalArray(valueTag);
            string reference = gps.GetString(referenceTag);
            if (parts == null || parts.Length != 3 || reference == null)
            {
                return;
            }
            metadata.Set(valueKey, parts[0].ToDouble() + parts[1].ToDouble() / 60 + parts[2].ToDouble() / 3600);
            metadata.Set(referenceKey, reference.Trim());
        }

        private sealed class ObjectMetadata : IObjectMetadata, IGeneralMetadata
        {
            public readonly Dictionary<IPropertyKey, object> Properties = new Dictionary<IPropertyKey, object>();

            public IGeneralMetadata GeneralMetadata
            {
                get { return this; }
            }

            public void Set(PredefinedPropertyKey key, object value)
            {
                Properties[PropertyKeyFactory.Create(key)] = value;
            }

            public bool HasProperty(IPropertyKey key)
            {
                return Properties.ContainsKey(key);
            }

            public object TryGetObject(IPropertyKey key)
            {
                object value;
                return Properties.TryGetValue(key, out value) ? value : null;
            }
        }
    }

    /// <summary>
    /// Makes JPEG thumbnails of pictures in the thumbnail folder of the library, one file a size, and keeps an index
    /// of the modification times they were made for, which <see cref="GlobalThumbnailProvider.ForceGmdsUpdate"/> writes.
    /// </summary>
    public class ThumbnailProvider : IGlobalThumbnailProvider
    {
        private readonly string folder;
        private readonly string indexPath;
        private readonly Dictionary<string, DateTime> index = new Dictionary<string, DateTime>();

        public ThumbnailProvider(string folder)
        {
            this.folder = folder;
            indexPath = Path.Combine(folder, "Index.txt");
            if (System.IO.File.Exists(indexPath))
            {
                foreach (var line in System.IO.File.ReadAllLines(indexPath).Select(item => item.Split('\t')))
                {
                    index[line[0]] = DateTime.Parse(line[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
            }
        }

        public bool CreateThumbnails(ThumbnailQuery query)
        {
            string key = query.MediaObjectId.ToString();
            var paths = query.ThumbnailSizes.Select(size => GetPath(query.MediaObjectId, size)).ToList();
            DateTime madeFor;
            lock (index)
            {
                if (index.TryGetValue(key, out madeFor) && madeFor == query.ModificationTime && paths.All(System.IO.File.Exists))
                {
                    return true;
                }
            }

            string sourcePath = Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetPath(query.MediaObjectId);
            if (query.ExtractionMode != ThumbnailExtraction.Picture || sourcePath == null)
            {
                query.Course = GtnpCourse.WasNotCreatedExtractorFailed;
                return false;
            }

            try
            {
                using (var imageManager = new ImageManager(sourcePath))
                {
                    foreach (var size in query.ThumbnailSizes)
                    {
                        string path = GetPath(query.MediaObjectId, size);
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var stream = System.IO.File.Create(path))
                        {
                            imageManager.CreateThumbnail((int)size, stream);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException || ex is System.Runtime.InteropServices.ExternalException)
            {
                // System.Drawing cannot decode the file
                MHStackTrace.Instance.Trace(ex);
                paths.Where(System.IO.File.Exists).ToList().ForEach(System.IO.File.Delete);
                query.Course = GtnpCourse.WasNotCreatedExtractorFailed;
                return false;
            }

            ThumbnailsUpdatedFromOutside(query.MediaObjectId, query.ModificationTime);
            return true;
        }

        public void ThumbnailsUpdatedFromOutside(MediaObjectId mediaObjectId, DateTime modificationTime)
        {
            lock (index)
            {
                index[mediaObjectId.ToString()] = modificationTime;
            }
        }

        public IEnumerable<MediaPath> GetThumbnailPaths(MediaObjectId mediaObjectId, IEnumerable<ThumbnailSize> thumbnailSizes)
        {
            return thumbnailSizes.Select(size => new MediaPath(new Uri(GetPath(mediaObjectId, size)), false)).ToList();
        }

        internal void Delete(MediaObjectId mediaObjectId)
        {
            foreach (ThumbnailSize size in new[] { ThumbnailSize.Small, ThumbnailSize.Large })
            {
                string path = GetPath(mediaObjectId, size);
                // a folder that never had thumbnails has nothing to delete
                if (System.IO.Directory.Exists(Path.GetDirectoryName(path)))
                {
                    System.IO.File.Delete(path);
                }
            }
            lock (index)
            {
                index.Remove(mediaObjectId.ToString());
            }
            SaveIndex();
        }

        internal void SaveIndex()
        {
            System.IO.Directory.CreateDirectory(folder);
            lock (index)
            {
                System.IO.File.WriteAllLines(indexPath, index.Select(pair => pair.Key + "\t" + pair.Value.ToString("o", CultureInfo.InvariantCulture)));
            }
        }

        private string GetPath(MediaObjectId mediaObjectId, ThumbnailSize size)
        {
            string name = Uri.EscapeDataString(mediaObjectId.BaseName);
            return Path.Combine(folder, mediaObjectId.FolderId.ToString(CultureInfo.InvariantCulture), name + "." + (int)size + ".jpg");
        }
    }

    public static class GlobalThumbnailProvider
    {
        /// <summary>
        /// Writes the thumbnail provider's index to the library.
        /// </summary>
        public static void ForceGmdsUpdate()
        {
            var provider = Framework.MediaLibrary.MediaLibrary.GlobalThumbnailProvider as ThumbnailProvider;
            if (provider != null)
            {
                provider.SaveIndex();
            }
        }
    }

    public static class GlobalStreamThumbnailProvider
    {
        /// <summary>
        /// Deletes the thumbnails of the media object.
        /// </summary>
        public static void Delete(MediaObjectId mediaObjectId)
        {
            var provider = Framework.MediaLibrary.MediaLibrary.GlobalThumbnailProvider as ThumbnailProvider;
            if (provider != null && mediaObjectId != null)
            {
                provider.Delete(mediaObjectId);
            }
        }
    }
}
