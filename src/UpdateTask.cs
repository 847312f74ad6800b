/*
 * Base for low-priority scanning tasks that work through a caller-supplied sequence of
 * FileUpdateInfo. The constructor rejects a null sequence and takes its enumerator once; derived
 * tasks read from it in chunks, and disposal releases it.
 */
using System;
using System.Collections.Generic;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;

namespace Ellemex.FileScannerLib
{
  public abstract class UpdateTask : ScanningTask
  {
    /// <summary>
    /// Shared cursor over the input, set null once disposed.
    /// </summary>
    protected IEnumerator<FileUpdateInfo> FileUpdateInfoEnumerator { get; private set; }

    protected UpdateTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files)
      : base(TaskPriority.Low, libraryAdapter, fileSystem, drive)
    {
      if (files == null)
      {
        throw new ArgumentNullException("files");
      }

      FileUpdateInfoEnumerator = files.GetEnumerator();
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);

      if (FileUpdateInfoEnumerator != null)
      {
        FileUpdateInfoEnumerator.Dispose();
        FileUpdateInfoEnumerator = null;
      }
    }
  }
}
