/*
 * Fills in GPS latitude and longitude for library files as a low-priority scanning task that works
 * in steps. ProcessChunk runs whichever sub-step activeSubTask currently names. QueryFiles loads
 * the candidate list once and slices off the next batch, and ProcessFiles reads GPS metadata for
 * that batch, saves, and hands control back to QueryFiles. The task ends when a slice comes back
 * empty: activeSubTask becomes null and ProcessChunk returns false.
 */
namespace Ellemex.FileScannerLib {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Windows.Threading;
	using Ellemex.Framework.MediaLibrary;
	using Ellemex.Library.Extensions;
	using Ellemex.Framework.SmmBasics;
	using Ellemex.Framework.SmmContracts;
	using Ellemex.Framework.SmmContracts.MediaLibrary;
	using Ellemex.MediaLibrary;
    using Helper = Ellemex.Framework.MediaLibrary.Helper;

    public class GPSInfoUpgradeTask : ScanningTask {
		/// <summary>
		/// Next step to run, or null once every batch has been handled.
		/// </summary>
		private Action activeSubTask;
		private IEnumerator<File> itemEnumerator;
		private List<File> nextItems;
		private List<File> allFilesToProcess;
		/// <summary>
		/// Batch size used both for slicing nextItems and for taking from itemEnumerator.
		/// </summary>
		private int chunkSize = 128;
		private List<File> filesToProcess;

		public GPSInfoUpgradeTask(LibraryAdapter libraryAdapter)
			: base(TaskPriority.Lowest, libraryAdapter, null, null) {
			if (libraryAdapter == null) throw new ArgumentNullException("libraryAdapter");
			activeSubTask = QueryFiles;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		protected override Boolean ProcessChunk() {
			try {
				if (activeSubTask != null) {
					activeSubTask();
				}
			} catch (Exception ex) {
				Helper.MHStackTrace.Instance.Trace(ex);
			}
			return activeSubTask != null;
		}

		private void QueryFiles() {
			// будем запрашивать файлы по сегментам
			LibraryAdapter.Invoke(
				delegate(MediaLibrary mediaLibrary) {
					// The candidate list is built only on the first call, and later calls reuse
					// nextItems. The whole File table is loaded and filtered in memory. It keeps
					// files whose StateInternal is null or has no bit of the mask 192 set, ordered
					// by PKFile.
					if (allFilesToProcess == null) {
						allFilesToProcess = mediaLibrary.Entities.File.ToList()
									.Where(file => 
										(!file.StateInternal.HasValue || (file.StateInternal.HasValue && (file.StateInternal & 192) == 0)))
									.OrderBy(file => file.PKFile)
									.ToList();

						nextItems = allFilesToProcess.ToList();
					}
				}, DispatcherPriority.Normal);

			if (nextItems != null) {
				filesToProcess = nextItems.Take(chunkSize).ToList();
				// With 300 candidates, successive calls take 128, 128 and 44 files. The 44-file
				// slice is shorter than chunkSize, so nextItems becomes null and the fourth call
				// ends the task. With exactly 256 candidates, the third call gets an empty slice
				// and ends it.
				nextItems = filesToProcess.Count == chunkSize ? nextItems.Skip(chunkSize).ToList() : null;
			} else {
				filesToProcess = null;
			}

			if (filesToProcess.IsNullOrEmpty()) {
				activeSubTask = null;
				return;
			}
			if (!filesToProcess.Any()) {
				activeSubTask = null;
				return;
			}
			// The enumerator from the previous batch is disposed before it is replaced.
			if (itemEnumerator != null) {
				itemEnumerator.Dispose();
			}
			itemEnumerator = filesToProcess.GetEnumerator();
			activeSubTask = ProcessFiles;
		}

		protected virtual void ProcessFiles() {
			var files = itemEnumerator.Take(chunkSize);

			LibraryAdapter.Invoke(
				delegate(MediaLibrary mediaLibrary) {
					foreach (var file in files) {
                        // Only JPEG images and videos are read for GPS data. The MIME type is
                        // checked case-sensitively for "jpg" or "jpeg". The extension is checked,
                        // ignoring case, only when MimeType is null.
                        if ((file.MediaKind == MediaKind.Image && 
                            ((file.MimeType != null && (file.MimeType.Contains("jpg") || file.MimeType.Contains("jpeg"))) ||
                            (file.MimeType == null && file.Extension != null && 
                            (String.Compare(file.Extension, ".JPG", StringComparison.OrdinalIgnoreCase) == 0 || String.Compare(file.Extension, ".JPEG", StringComparison.OrdinalIgnoreCase) == 0)))) ||
                            file.MediaKind == MediaKind.Video) {
							var metaData = GetMetaData(file);
                            if(metaData != null) {
                                //longitude
                                var longitude = metaData.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLongitude));
                                if(longitude != null) {
                                    var longRef = metaData.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLongitudeRef)) as String;
                                    // A "W" reference in any case makes the longitude negative, so
                                    // 12.5 becomes -12.5; a missing or different reference keeps
                                    // the value as read. Latitude below follows the same rule with
                                    // "S".
                                    if(!String.IsNullOrEmpty(longRef) && String.Compare(longRef, "W", StringComparison.OrdinalIgnoreCase) == 0) {
                                        file.Longitude = -(Double)longitude;
                                    } else {
                                        file.Longitude = (Double)longitude;
                                    }
                                }
                                //latitude
                                var latitude = metaData.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLatitude));
                                if(latitude != null) {
                                    var latRef = metaData.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLatitudeRef)) as String;
                                    if(!String.IsNullOrEmpty(latRef) && String.Compare(latRef, "S", StringComparison.OrdinalIgnoreCase) == 0) {
                                        file.Latitude = -(Double)latitude;
                                    } else {
                                        file.Latitude = (Double)latitude;
                                    }
                                }
                            }
						}
						// Set for every file in the batch, including files skipped above or
						// lacking metadata.
						file.IsGPSInfoUpgraded = true;
					}
					mediaLibrary.Save(true);
				}, DispatcherPriority.Normal);
			activeSubTask = QueryFiles;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static Framework.SmmContracts.IObjectMetadata GetMetaData(File file) {
			Framework.SmmContracts.IObjectMetadata metaData = null;
			try {
				var mediaPath = new MediaPath(file.Uri);
                var keysForQuery = new[] { 
                    PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLongitude), 
                    PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLongitudeRef),
                    PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLatitude),
                    PropertyKeyFactory.Create(PredefinedPropertyKey.ExifGPSLatitudeRef)
                };
				// Requests only the four GPS keys. Any failure is traced and null is returned, so
				// the file is only marked as upgraded and gets no coordinates.
				metaData = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, keysForQuery, file.FileModificationTime, Framework.SmmContracts.GmdsUpdate.CreateOnDemand);
			} catch (Exception ex) {
				Helper.MHStackTrace.Instance.Trace(ex);
			}
			return metaData;
		}

		protected override void Dispose(Boolean disposing) {
			base.Dispose(disposing);
			// Nulled after disposal so that a repeated Dispose call does not touch it again.
			if (itemEnumerator != null) {
				itemEnumerator.Dispose();
				itemEnumerator = null;
			}
		}
	}
}
