using System;
using System.Collections.Generic;
using System.IO;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// The metadata of a file: kind from its extension, size and times from the file system, the rest from its contents.
    /// </summary>
    public class MetadataProvider
    {
        private readonly Uri uri;

        public MetadataProvider(Uri uri, bool flag)
        {
            this.uri = uri;
            var fileInfo = new FileInfo(uri.LocalPath);
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException("No such file", uri.LocalPath);
            }

            FileSize = fileInfo.Length;
            ModificationTime = fileInfo.LastWriteTimeUtc;
            CreationTime = fileInfo.CreationTimeUtc;
            MediaKind = FileExtensions.GuessMediaKindByExtension(fileInfo.Extension);
        }

        public static MetadataProvider Create(Uri uri)
        {
            return new MetadataProvider(uri, true);
        }

        public static MetadataProvider Create(Uri uri, bool flag1, bool flag2, LibraryAdapter libraryAdapter)
        {
            return new MetadataProvider(uri, flag1);
        }

        /// <summary>
        /// Writes what the metadata and thumbnail store holds in memory to the library.
        /// </summary>
        public static void ForceGmdsUpdate(LibraryAdapter libraryAdapter)
        {
            GlobalThumbnailProvider.ForceGmdsUpdate();
        }

        public MediaKind MediaKind { get; private set; }

        public long FileSize { get; private set; }

        public DateTime ModificationTime { get; private set; }

        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Whether the content is copy protected: a protected AAC (.m4p) file; unknown for pictures.
        /// </summary>
        public bool? IsProtectedContent
        {
            get
            {
                if (MediaKind == MediaKind.Image || MediaKind == MediaKind.None)
                {
                    return null;
                }
                return string.Equals(Path.GetExtension(uri.LocalPath), ".m4p", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The formats of the audio streams that the file's contents name.
        /// </summary>
        public IEnumerable<string> AudioStreams
        {
            get { return Read(GlobalMetadataProvider.AudioStreamsKey) as IEnumerable<string>; }
        }

        /// <summary>
        /// The keywords embedded in the file.
        /// </summary>
        public IEnumerable<string> Tags
        {
            get { return (Read(PropertyKeyFactory.Create(PredefinedPropertyKey.FileTags)) as IEnumerable<string>) ?? new string[0]; }
        }

        private object Read(IPropertyKey key)
        {
            var metadata = GlobalMetadataProvider.GetMetadata(new MediaPath(uri, false), new[] { key }, ModificationTime, GmdsUpdate.CreateOnDemand);
            return metadata.GeneralMetadata.TryGetObject(key);
        }
    }
}
