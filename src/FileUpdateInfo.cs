/*
 * Carries one file's change through an update task: the drive and URI fixed at construction, an
 * optional previous URI, and the database entity and metadata filled in as the task proceeds.
 */
using System;
using Ellemex.Framework.MediaLibrary;

namespace Ellemex.FileScannerLib
{
  public class FileUpdateInfo
  {
    public Drive Drive { get; private set; }
    public Uri FileUri { get; private set; }
    public Uri OldFileUri { get; private set; }
    public Ellemex.Framework.MediaLibrary.File FileEntity { get; set; }
    public MetadataProvider Metadata { get; set; }
    public bool Processed { get; set; }

    public FileUpdateInfo(Drive drive, Uri filePath)
    {
      Drive = drive;
      FileUri = filePath;
    }

    public FileUpdateInfo(Drive drive, Uri filePath, Uri oldFilePath)
      : this(drive, filePath)
    {
      OldFileUri = oldFilePath;
    }
  }
}
