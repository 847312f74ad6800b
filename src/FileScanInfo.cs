/*
 * Wraps one file found during a directory scan and derives from it the data the media library
 * needs: cached metadata, a media object id and a thumbnail state. The owning DirectoryScanInfo
 * must have its FolderEntity set, with a nonzero MediaObjectFolderId, before MediaObjectId or
 * GetThumbnail can do any work. FileEntity must also be assigned by the caller; it decides whether
 * metadata is reread and whether a thumbnail is updated on the entity or created fresh.
 * GetThumbnail reads MediaObjectId and GetMetadata, and both cache their results in private
 * fields. Once isOffline is set, GetMetadata stops reading and always returns what it already
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.Framework.Toolkit;
using Ellemex.Library.Extensions;
using Ellemex.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;

namespace Ellemex.FileScannerLib
{
    /// <summary>
    /// Holds per-file scan state; the adapter passed in is kept only to hand on to
    /// MetadataProvider.Create.
    /// </summary>
    internal class FileScanInfo
    {
        #region Fields
        /// <summary>
        /// The adapter
        /// </summary>
        private LibraryAdapter adapter;

        /// <summary>
        /// The meta data
        /// </summary>
        private MetadataProvider metaData;

        /// <summary>
        /// The is offline
        /// </summary>
        private bool isOffline;

        /// <summary>
        /// The media object id
        /// </summary>
        private MediaObjectId mediaObjectId;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FileScanInfo"/> class.
        /// </summary>
        /// <param name="libAdapter">The library adapter.</param>
        /// <param name="fileInfo">The file info.</param>
        /// <param name="owner">The owner.</param>
        public FileScanInfo(LibraryAdapter libAdapter, IFileInfo fileInfo, DirectoryScanInfo owner)
        {
            this.adapter = libAdapter;
            this.FileInfo = fileInfo;
            this.Owner = owner;
            // The state starts at None whatever FileEntity holds; only GetThumbnail changes it
            // later.
            this.ThumbnailState = ThumbnailState.None;
        }

        /// <summary>
        /// Gets the owner.
        /// </summary>
        /// <value>
        /// The owner.
        /// </value>
        public DirectoryScanInfo Owner { get; private set; }

        /// <summary>
        /// Gets the file info.
        /// </summary>
        /// <value>
        /// The file info.
        /// </value>
        public IFileInfo FileInfo { get; private set; }

        /// <summary>
        /// Gets or sets the file entity.
        /// </summary>
        /// <value>
        /// The file entity.
        /// </value>
        public File FileEntity { get; set; }

        /// <summary>
        /// Gets or sets the state of the thumbnail.
        /// </summary>
        /// <value>
        /// The state of the thumbnail.
        /// </value>
        public ThumbnailState ThumbnailState { get; set; }

        /// <summary>
        /// Gets the meta data.
        /// </summary>
        /// <returns>return meta data</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "no operation for avoiding other exceptions")]
        public MetadataProvider GetMetadata()
        {
            // Returns the cached provider at once when one exists or the file is marked offline.
            // If no provider was built, the checks below run again on every call, so a failed read
            // can be retried later.
            if (this.metaData == null && !this.isOffline)
            {
                var fileInfo = this.FileInfo;

                File fileEntity = this.FileEntity;

                // FileEntity is fresh read means this folder has been synced to this device. it doesn't need to read again.
                // if size or modified time changed. means this item need to reread metadata if some parser modified it.
                if (fileEntity == null || fileEntity.FileSize != fileInfo.Length ||
                     fileEntity.FileModificationTime != fileInfo.LastWriteTimeUtc)
                {
                    try
                    {
                        // Local file URIs always get the full provider through Create, together
                        // with the library adapter.
                        if (fileInfo.Uri.IsFile)
                        {
                            this.metaData = MetadataProvider.Create(fileInfo.Uri, true, false, this.adapter);
                        }
                        else
                        {
                            // The extension keeps its leading dot: for "/music/song.mp3" the index
                            // is that of the dot and the substring is ".mp3". With no dot the
                            // index is -1, Substring throws, and the catch below handles it like
                            // any other read failure.
                            int extensionStartIndex = fileInfo.Uri.LocalPath.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
                            MediaKind mediaKind = Ellemex.MediaLibrary.FileExtensions.GuessMediaKindByExtension(fileInfo.Uri.LocalPath.Substring(
                                                                                            extensionStartIndex, fileInfo.Uri.LocalPath.Length - extensionStartIndex));
                            // For non-file URIs only audio and pictures get the full Create path;
                            // every other kind gets a provider built from the URI alone.
                            if (mediaKind == MediaKind.Audio || mediaKind == MediaKind.Pictures)
                            {
                                this.metaData = MetadataProvider.Create(fileInfo.Uri, true, false, this.adapter);
                            }
                            else
                            {
                                this.metaData = new MetadataProvider(fileInfo.Uri, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                        // A failure while the drive is ready raises a trace assertion and leaves
                        // metaData null, so a later call retries. A failure while the drive is not
                        // ready sets isOffline instead, which stops all further attempts.
                        if (fileInfo.IsDriveReady)
                        {
                            System.Diagnostics.Trace.Fail("failed to get metadata:" + ex);
                        }
                        else
                        {
                            this.isOffline = true;
                        }
                    }
                }
            }

            // May be null: when the entity's size and write time match the file, when reading
            // failed, or when the file is offline.
            return this.metaData;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is offline.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is offline; otherwise, <c>false</c>.
        /// </value>
        public bool IsOffline
        {
            get
            {
                return this.isOffline;
            }
        }

        /// <summary>
        /// Gets the media object id.
        /// </summary>
        /// <value>
        /// The media object id.
        /// </value>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public MediaObjectId MediaObjectId
        {
            get
            {
                // A null result is not cached, so the id is looked up again on each access until
                // the owner's folder entity has a usable id.
                if (this.mediaObjectId == null)
                {
                    this.mediaObjectId = this.GetMediaObjectId();
                }

                return this.mediaObjectId;
            }
        }

        /// <summary>
        /// Gets the thumbnail.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "error shall not happen while scanning")]
        public void GetThumbnail()
        {
            // Thumbnail work runs only when there is no file entity, or when the entity's state is
            // None, Failed, CoverArtRequested or one of the text-rendering states; any other state
            // skips it.
            if (this.FileEntity == null ||
                this.FileEntity.ThumbnailState == ThumbnailState.None ||
                this.FileEntity.ThumbnailState == ThumbnailState.TextRenderingFailed ||
                this.FileEntity.ThumbnailState == ThumbnailState.TextRenderingSucceeded ||
                this.FileEntity.ThumbnailState == ThumbnailState.TextRenderingFinished ||
                this.FileEntity.ThumbnailState == ThumbnailState.CoverArtRequested ||
                this.FileEntity.ThumbnailState == ThumbnailState.Failed)
            {
                // A null id means the owner folder is not yet known to the library, so nothing is
                // attempted and ThumbnailState keeps its value.
                if (this.MediaObjectId != null)
                {
                    try
                    {
                        // An existing entity updates its own thumbnail; a file with no entity yet
                        // goes through CreateThumbnail. Both paths take their extraction mode from
                        // the file's URI.
                        if (this.FileEntity != null)
                        {
                            this.ThumbnailState = this.FileEntity.UpdateThumbnail(this.MediaObjectId, Ellemex.MediaLibrary.FileExtensions.GetThumbnailExtractionMode(this.FileInfo.Uri));
                        }
                        else
                        {
                            this.ThumbnailState = this.CreateThumbnail(this.MediaObjectId, Ellemex.MediaLibrary.FileExtensions.GetThumbnailExtractionMode(this.FileInfo.Uri));
                        }

                        // GetMetadata is called twice here, but the second call returns the cached
                        // provider. Only audio files still waiting for cover art go on to the
                        // extra lookup.
                        if (this.GetMetadata() != null && this.GetMetadata().MediaKind == MediaKind.Audio && this.ThumbnailState == ThumbnailState.CoverArtRequested)
                        {
                            IList<IPropertyKey> keys = new List<IPropertyKey>();
                            // Looks up the custom "GracenoteCover" key in global metadata, using
                            // the file's last write time. If that property exists, the cover is
                            // treated as available and the state becomes Created.
                            keys.Add(PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));
                            MediaPath mediaPath = new MediaPath(this.FileInfo.Uri, false);
                            IObjectMetadata metadata = GlobalMetadataProvider.GetMetadata(
                                        mediaPath, keys, this.FileInfo.LastWriteTimeUtc, GmdsUpdate.GeneralMetadata);
                            if (metadata != null && metadata.GeneralMetadata != null &&
                                metadata.GeneralMetadata.HasProperty(keys[0]))
                            {
                                this.ThumbnailState = ThumbnailState.Created;
                            }
                        }
                    }
                    catch (UriFormatException ex)
                    {
                        // A malformed URI is only logged and is not handed on.
                        MHStackTrace.Instance.Trace(ex);
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                        // Other exceptions are passed to ProcessSmmException first. A trace
                        // assertion follows only for SmmException or IO-related errors, and the
                        // exception is never rethrown.
                        MediaLibraries.ProcessSmmException(ex);
                        if (ex is SmmException || ex.IsIORelatedException())
                        {
                            System.Diagnostics.Trace.Fail("ExtractThumbnails, failed to UpdateThumbnail:" + ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the thumbnail.
        /// </summary>
        /// <param name="moid">The moid.</param>
        /// <param name="extractionMode">The extraction mode.</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="any exception happend while thumbnail.")]
        internal ThumbnailState CreateThumbnail(MediaObjectId moid, ThumbnailExtraction extractionMode)
        {
            try
            {
                // state is fixed at None, so in both failure branches below the first test matches
                // and the result is TextRenderingFailed.
                ThumbnailState state = ThumbnailState.None;
                // This stays the result when creation fails without either course flag being set.
                ThumbnailState thumbnailState = ThumbnailState.CoverArtRequested;
                // Asks the global provider for 256 and 128 sizes, tied to the file's last write
                // time.
                ThumbnailSize[] thumbnailSizes = { ThumbnailSize.Size256, ThumbnailSize.Size128 };
                var query = new ThumbnailQuery(
                    moid, this.FileInfo.LastWriteTimeUtc, thumbnailSizes, GmdsUpdate.ThumbnailProperties, extractionMode);
                // Success from CreateThumbnails maps straight to Created. On failure the query's
                // Course flags tell which reason applied, and the extractor-failed flag is checked
                // before the too-small flag.
                if (Framework.MediaLibrary.MediaLibrary.GlobalThumbnailProvider.CreateThumbnails(query))
                {
                    thumbnailState = ThumbnailState.Created;
                }
                else if (query.Course.HasFlag(GtnpCourse.WasNotCreatedExtractorFailed))
                {
                    if (state == ThumbnailState.None)
                    {
                        thumbnailState = ThumbnailState.TextRenderingFailed;
                    }
                    else if (state == ThumbnailState.TextRenderingFailed)
                    {
                        thumbnailState = ThumbnailState.TextRenderingSucceeded;
                    }
                    else
                    {
                        thumbnailState = ThumbnailState.CoverArtRequested;
                    }
                }
                else if (query.Course.HasFlag(GtnpCourse.WasNotCreatedTooSmall))
                {
                    if (state == ThumbnailState.None)
                    {
                        thumbnailState = ThumbnailState.TextRenderingFailed;
                    }
                    else if (state == ThumbnailState.TextRenderingFailed)
                    {
                        thumbnailState = ThumbnailState.TextRenderingSucceeded;
                    }
                    else if (state == ThumbnailState.TextRenderingSucceeded)
                    {
                        thumbnailState = ThumbnailState.TextRenderingFinished;
                    }
                    else
                    {
                        thumbnailState = ThumbnailState.CoverArtRequested;
                    }
                }

                return thumbnailState;
            }
            catch (Exception ex)
            {
                // Any exception is traced and turned into Failed, which lets a later GetThumbnail
                // call try again.
                System.Diagnostics.Trace.TraceError("Error writing thumbnail\n\tException:" + ex);
                MHStackTrace.Instance.Trace(ex);
            }

            return ThumbnailState.Failed;
        }

        /// <summary>
        /// Gets the media object id.
        /// </summary>
        /// <returns>return media object id</returns>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private MediaObjectId GetMediaObjectId()
        {
            // With no owner, no folder entity, or a zero folder id, no object id can be formed.
            if (this.Owner == null || this.Owner.FolderEntity == null || this.Owner.FolderEntity.MediaObjectFolderId == 0)
            {
                return null;
            }

            var fileName = this.FileInfo.Name;

            try
            {
                // The name is passed through TryUnescapeDataString. A UriFormatException there is
                // logged as a warning and yields null rather than an id built from the raw name.
                fileName = fileName.TryUnescapeDataString();
            }
            catch (UriFormatException ex)
            {
                System.Diagnostics.Trace.TraceWarning("UriFormatException occurs when calling UnescapeDataString from file " + fileName);
                System.Diagnostics.Trace.TraceWarning(ex.StackTrace);
                return null;
            }

            // The id comes from the folder's MediaObjectFolderId combined with the processed base
            // name.
            return Framework.MediaLibrary.MediaLibrary.ObjectIdPathMapper.GetObjectIdFromWindowsBaseName(this.Owner.FolderEntity.MediaObjectFolderId, fileName);
        }
    }
}
