using System;
using System.Collections.Generic;

namespace Ellemex.FileScannerLib
{
  /// <summary>
  /// Uri-based checks; IsDriveReady here takes a path, while IFileInfo exposes the same check per
  /// entry.
  /// </summary>
  public interface IFileSystem
  {
    IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(Uri rootFolder);

    Uri GetDirectoryName(Uri uri);

    string GetLocalizedFolderName(Uri uri);

    /// <summary>
    /// Retruns <c>True</c> if this and only this directory exists.
    /// </summary>
    bool DirectoryExists(Uri uri);

    bool FileExists(Uri uri);

    IFileInfo GetFileInfo(Uri uri);

    bool IsInSystemFolder(Uri uri);

    /// <summary>
    /// Gets a value indicating wether or not the drive where files or folders are contained is ready.
    /// </summary>
    /// <value><c>True</c> if the drive is ready; otherwise, <c>False</c>.</value>
    bool IsDriveReady(Uri uri);
  }
}
