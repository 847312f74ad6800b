/*
 * Describes a directory by URI and name and lists its files as IFileInfo, so scanning code can be
 * given any implementation.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.FileScannerLib
{
  public interface IDirectoryInfo
  {
    Uri Uri { get; }

    string Name { get; }

    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Should align with DirectoryInfo.GetFiles()")]
    System.Collections.Generic.IEnumerable<IFileInfo> GetFiles();
  }
}
