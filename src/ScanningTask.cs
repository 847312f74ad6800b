/*
 * Base for scanning tasks: it keeps the library adapter, file system and drive given at
 * construction and sets a trace mark with the concrete type name. When no library adapter is
 * passed, all three properties stay null.
 */
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Task = Ellemex.Framework.SmmBasics.Task;
using Ellemex.Library.Diagnostics;

namespace Ellemex.FileScannerLib
{
    public abstract class ScanningTask : Task
    {
        protected LibraryAdapter LibraryAdapter { get; private set; }
        protected IFileSystem FileSystem { get; private set; }

        public Drive Drive { get; private set; }

        protected ScanningTask(TaskPriority priority, LibraryAdapter libraryAdapter, IFileSystem fileSystem, Drive drive)
            : base(priority)
        {
            Trace.SetMark(GetType().FullName + " (.ctor)");

            if (libraryAdapter == null)
                return;

            LibraryAdapter = libraryAdapter;
            Drive = drive;
            FileSystem = fileSystem;
        }
    }
}
