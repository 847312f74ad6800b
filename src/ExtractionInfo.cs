/*
 * Holds one file row's location, name encoding and thumbnail state while it waits for thumbnail
 * work, and maps the row to a media object id on demand. Uri joins the stored name parts.
 * MediaObjectId resolves the id from the folder id and the Windows base name, unescaping the name
 * first unless it is stored plain.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Extensions;

namespace Ellemex.FileScannerLib
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Bug in CA, this class IS used!")]
    class ExtractionInfo
    {
        #region fields

        /// <summary>
        /// Cache for MediaObjectId; a null result is not cached, so a failed lookup runs again on
        /// the next get.
        /// </summary>
        MediaObjectId mediaObjectId;
        #endregion

        #region properties

        public File File { get; set; }

        public string DriveName { get; set; }

        public string FolderName { get; set; }
        
        public string FileName { get; set; }
        
        public string Extension { get; set; }

        public string Guid { get; set; }

        public long MediaItemFolderId { get; set; }
        
        /// <summary>
        /// When false, FileName and Extension are stored escaped and must be unescaped before the
        /// id lookup.
        /// </summary>
        public bool IsNamePlain { get; set; }

        public DateTime ModificationTime {get; set; }

        public MediaObjectId MediaObjectId
        {
            get
            {
                // A folder id of zero means the file cannot be mapped, so no lookup is attempted.
                if (mediaObjectId == null && MediaItemFolderId != 0)
                {
                    mediaObjectId = GetMediaObjectId();
                }
                return mediaObjectId;
            }
        }

        public Uri Uri
        {
            get
            {
                // No separators are inserted, so the four parts must already form a valid URI
                // string, otherwise this throws UriFormatException on every access.
                return new Uri(DriveName + FolderName + FileName + Extension);
            }
        }

        /// <summary>
        /// The state produced by processing, which is compared with or copied onto
        /// File.ThumbnailState when the batch is saved.
        /// </summary>
        public ThumbnailState ThumbnailState { get; set; }

        #endregion

        #region methods

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        MediaObjectId GetMediaObjectId()
        {
            if (MediaItemFolderId == 0)
            {
                return null;
            }

            var windowsBaseName = FileName + Extension;
            if (!IsNamePlain)
            {
                try
                {
                    windowsBaseName = windowsBaseName.TryUnescapeDataString();
                }
                catch (Exception exception)
                {
                    // A name that cannot be unescaped is traced and yields no id, so callers skip
                    // the item.
                    MHStackTrace.Instance.Trace(exception);
                    return null;
                }
            }
            return Ellemex.Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(MediaItemFolderId, windowsBaseName);
        }

        #endregion
    }
}
