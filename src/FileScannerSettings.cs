using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    /// <summary>
    /// What the file scanner leaves out: files under the minimum size of their media kind.
    /// </summary>
    public class FileScannerSettings
    {
        private readonly Dictionary<MediaKind, long> minimumSizes = new Dictionary<MediaKind, long>();

        /// <summary>
        /// The minimum size in bytes of a media kind's files; a kind without one takes files of any size.
        /// </summary>
        public IDictionary<MediaKind, long> MinimumSizes
        {
            get { return minimumSizes; }
        }

        public bool IsTooSmall(long length, MediaKind mediaKind)
        {
            long minimumSize;
            // A kind with no entry is never too small, and a length equal to the minimum is kept:
            // with a minimum of 1024, a 1024-byte file passes and a 1023-byte file is excluded.
            return minimumSizes.TryGetValue(mediaKind, out minimumSize) && length < minimumSize;
        }

        public bool IsTooSmall(MetadataProvider metadata)
        {
            return IsTooSmall(metadata.FileSize, metadata.MediaKind);
        }

        public IEnumerable<File> GetExcludedFiles(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary)
        {
            // ToList loads every file entity first, so the size test runs in memory rather than in
            // the library query.
            return mediaLibrary.Entities.File.ToList().Where(file => IsTooSmall(file.FileSize, file.MediaKind)).ToList();
        }
    }
}
