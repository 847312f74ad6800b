using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    internal class DirectoryScanInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryScanInfo"/> class.
        /// </summary>
        /// <param name="libAdapter">The library adapter.</param>
        /// <param name="directoryInfo">The directory info.</param>
        /// <param name="fileInfos">The file infos.</param>
        public DirectoryScanInfo(LibraryAdapter libAdapter, IDirectoryInfo directoryInfo, IEnumerable<IFileInfo> fileInfos)
        {
            // Assigned before the files are built, so each FileScanInfo that receives this already
            // sees DirectoryInfo; FolderName and FolderEntity are still unset then.
            this.DirectoryInfo = directoryInfo;
            // ToArray builds every FileScanInfo once, here, so the result is a fixed-size array on
            // which Add or Remove through IList throws.
            this.Files = fileInfos.Select(
                fileInfo => new FileScanInfo(libAdapter, fileInfo, this)).ToArray();
        }

        /// <summary>
        /// Gets or sets the directory info.
        /// </summary>
        public IDirectoryInfo DirectoryInfo { get; set; }

        /// <summary>
        /// Gets or sets the name of the folder.
        /// </summary>
        public string FolderName { get; set; }

        /// <summary>
        /// Gets or sets the folder entity.
        /// </summary>
        public Folder FolderEntity { get; set; }

        /// <summary>
        /// Gets or sets the files.
        /// </summary>
        public IList<FileScanInfo> Files { get; set; }
    }
}
