using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Extensions;
using System;
using Ellemex.MediaLibrary;
using Entities = Ellemex.Framework.MediaLibrary.Entities;
using File = Ellemex.Framework.MediaLibrary.File;

namespace Ellemex.FileScannerLib
{
	/// <summary>
	/// Deletes the library files that the settings exclude, 512 per chunk, at lowest priority. The
	/// first chunk runs Initialize, and every later one runs DeleteChunk until nothing is left.
	/// </summary>
	public class DeleteSmallFilesTask : Task
	{
		private const int ChunkSize = 512;
		private readonly LibraryAdapter libraryAdapter;
		private readonly FileScannerSettings settings;
		private IEnumerator<File> fileEnumerator;
		private System.Action activeSubTask;

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public DeleteSmallFilesTask(LibraryAdapter libraryAdapter, FileScannerSettings settings)
			 : base(TaskPriority.Lowest)
		{
			try
			{
				this.libraryAdapter = libraryAdapter;
				this.settings = settings;
				// The first chunk only builds the enumerator and deletes nothing.
				this.activeSubTask = this.Initialize;
			}
			catch (System.Exception ex)
			{
				MHStackTrace.Instance.Trace(ex);
			}
		}

        [SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk ()
		{
            try
            {
                if (activeSubTask != null)
				{
					this.activeSubTask();
                }
			}
            catch (System.Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                // Any exception ends the task, because a null step makes ProcessChunk return
                // false.
                activeSubTask = null;
            }

            return activeSubTask != null;
        }

		public int Count
		{
			get;
			private set;
		}

		private void Initialize()
		{
			this.fileEnumerator = libraryAdapter.Invoke (( mediaLibrary ) =>
				settings.GetExcludedFiles (mediaLibrary).GetEnumerator(), DispatcherPriority.Normal);

			this.activeSubTask = this.DeleteChunk;
		}

		private void DeleteChunk()
		{
			var chunk = this.fileEnumerator.Take(ChunkSize);

			if (chunk.Any())
			{
                libraryAdapter.Invoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary)
				{
					foreach (var file in chunk)
					{
						// Detached entities are not deleted but are still counted, so Count is the
						// number of files handled, not deleted.
						if (file.EntityState != System.Data.EntityState.Detached)
						{
							mediaLibrary.Entities.DeleteObject(file);
						}
						else
						{
							Trace.TraceError("cannot delete detached entity");
						}
                        Count++;
					}

					mediaLibrary.Save(true);
				}, DispatcherPriority.Normal);
			}
			else
			{
                // The enumerator is disposed only once it is exhausted.
                fileEnumerator.Dispose();
				this.activeSubTask = null;
			}
		}
	}
}
