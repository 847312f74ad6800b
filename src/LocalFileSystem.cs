using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ellemex.FileScannerLib
{
  /// <summary>
  /// The local file system, reached through file: uris. Folders have uris with a trailing slash.
  /// </summary>
  public class LocalFileSystem : IFileSystem
  {
    /// <summary>
    /// Depth-first pre-order walk using an explicit stack instead of recursion. Subfolders are
    /// pushed in descending ordinal order, so they pop ascending. With subfolders "a" and "b", the
    /// order is root, a and its subtree, then b. A missing root yields nothing.
    /// </summary>
    public IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(Uri rootFolder)
    {
      if (!Directory.Exists(rootFolder.LocalPath))
      {
        yield break;
      }

      var pending = new Stack<string>();
      pending.Push(rootFolder.LocalPath);
      while (pending.Count > 0)
      {
        string path = pending.Pop();
        yield return new LocalDirectoryInfo(path);
        // GetDirectories runs only when the walk reaches a folder, so folders created or removed
        // mid-walk change what is seen.
        foreach (var directory in Directory.GetDirectories(path).OrderByDescending(item => item, StringComparer.Ordinal))
        {
          pending.Push(directory);
        }
      }
    }

    public Uri GetDirectoryName(Uri uri)
    {
      // The trailing slash is trimmed first, so a folder uri gives its parent rather than itself:
      // "/m/a/" gives "/m/".
      return ToFolderUri(Path.GetDirectoryName(uri.LocalPath.TrimEnd('/')));
    }

    public string GetLocalizedFolderName(Uri uri)
    {
      // The same trim means "/m/a/" gives "a" rather than an empty name.
      return Path.GetFileName(uri.LocalPath.TrimEnd('/'));
    }

    public bool DirectoryExists(Uri uri)
    {
      return Directory.Exists(uri.LocalPath);
    }

    public bool FileExists(Uri uri)
    {
      return System.IO.File.Exists(uri.LocalPath);
    }

    public IFileInfo GetFileInfo(Uri uri)
    {
      return FileExists(uri) ? new LocalFileInfo(new FileInfo(uri.LocalPath)) : null;
    }

    /// <summary>
    /// Whether the path lies in a hidden folder or in a folder of the operating system.
    /// </summary>
    public bool IsInSystemFolder(Uri uri)
    {
      string path = uri.LocalPath;
      // Any path segment starting with a dot counts, as in "/home/u/.cache/x.jpg". The three roots
      // must match with their slash, so plain "/proc" does not match them.
      return path.Split('/').Any(part => part.StartsWith(".", StringComparison.Ordinal))
        || new[] { "/proc/", "/sys/", "/dev/" }.Any(folder => path.StartsWith(folder, StringComparison.Ordinal));
    }

    public bool IsDriveReady(Uri uri)
    {
      return Directory.Exists(Path.GetPathRoot(uri.LocalPath));
    }

    /// <summary>
    /// Always exactly one trailing slash: "/m/a//" and "/m/a" both give "/m/a/", and "/" stays "/".
    /// </summary>
    internal static Uri ToFolderUri(string path)
    {
      return new Uri(path.TrimEnd('/') + "/");
    }

    private sealed class LocalDirectoryInfo : IDirectoryInfo
    {
      private readonly string path;

      public LocalDirectoryInfo(string path)
      {
        this.path = path;
        Uri = ToFolderUri(path);
      }

      public Uri Uri { get; private set; }

      public string Name
      {
        get { return Uri.Segments.Last().TrimEnd('/'); }
      }

      public IEnumerable<IFileInfo> GetFiles()
      {
        return new DirectoryInfo(path).GetFiles().OrderBy(file => file.Name, StringComparer.Ordinal).Select(file => (IFileInfo)new LocalFileInfo(file));
      }
    }

    private sealed class LocalFileInfo : IFileInfo
    {
      private readonly FileInfo fileInfo;

      public LocalFileInfo(FileInfo fileInfo)
      {
        this.fileInfo = fileInfo;
        Uri = new Uri(fileInfo.FullName);
      }

      public Uri Uri { get; private set; }

      public string Name
      {
        get { return Uri.Segments.Last(); }
      }

      public string Extension
      {
        get { return Path.GetExtension(Name); }
      }

      public long Length
      {
        // -1 stands for a file that does not exist when the property is read.
        get { return fileInfo.Exists ? fileInfo.Length : -1; }
      }

      public bool Exists
      {
        get { return fileInfo.Exists; }
      }

      public DateTime LastWriteTimeUtc
      {
        get { return fileInfo.LastWriteTimeUtc; }
      }

      public DateTime CreationTimeUtc
      {
        get { return fileInfo.CreationTimeUtc; }
      }

      public bool IsSystemOrHidden
      {
        // A dot-prefixed name counts as hidden even without the Hidden attribute.
        get { return fileInfo.Name.StartsWith(".", StringComparison.Ordinal) || (fileInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0; }
      }

      public void Delete()
      {
        fileInfo.Delete();
      }

      public bool IsDriveReady
      {
        get { return Directory.Exists(Path.GetPathRoot(fileInfo.FullName)); }
      }
    }
  }
}
