using System;

namespace Ellemex.FileScannerLib
{
  /// <summary>
  /// Describes one file or directory entry; Length and Exists cover both kinds.
  /// </summary>
  public interface IFileInfo
  {
    Uri Uri { get; }

    /// <summary>
    /// Gets the name present in the uri.
    /// </summary>
    string Name { get; }

    string Extension { get; }

    /// <summary>
    /// Gets the length of the file in bytes, or -1 for a directory.
    /// </summary>
    /// <value> The length of the file in bytes, or -1 for a directory</value>
    long Length { get; }

    /// <summary>
    /// Wether the file or directory exists.
    /// </summary>
    /// <value><c>True</c> if the file or directory exists; <c>False</c> if the file or directory does not exist; otherwise, <c>False</c>.</value>
    bool Exists { get; }

    /// <summary>
    /// Both times are UTC; compare them only with other UTC values, never local times.
    /// </summary>
    DateTime LastWriteTimeUtc { get; }

    DateTime CreationTimeUtc { get; }

    /// <summary>
    /// Wether the file or directory is system or hidden.
    /// </summary>
    /// <value>
    /// 	<c>True</c> if the file or directory is either system or hidden; <c>False</c>
    /// if the file or directory is neither system nor hidden.
    /// </value>
    bool IsSystemOrHidden { get; }

    /// <summary>
    /// Delete a file. Do noting if the directory does not exist or is a directory.
    /// </summary>
    void Delete();

    /// <summary>
    /// Gets a value indicating wether or not the drive where files or folders are contained is ready.
    /// </summary>
    /// <value><c>True</c> if the drive is ready; otherwise, <c>False</c>.</value>
    bool IsDriveReady { get; }
  }
}
