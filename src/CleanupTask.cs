using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using System.Diagnostics;

namespace Ellemex.FileScannerLib
{
	public class CleanupTask : Ellemex.Framework.SmmBasics.Task
	{
		static CleanupTask ()
		{
		    var paramEntities = Expression.Parameter (typeof (Entities), "entities");
			var paramFile = Expression.Parameter (typeof (File), "file");

			// Picks Select<TSource, TResult>(IQueryable<TSource>, Expression<Func<TSource,
			// TResult>>). The parameter-type check rules out the indexed overload, which also has
			// two type arguments and two parameters but takes Func<TSource, int, TResult>.
			var selectMethod = typeof (Queryable)
				.GetMethods (BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
				.Single (m => m.Name == "Select" && m.IsGenericMethodDefinition && m.IsStatic == true && m.GetGenericArguments ().Length == 2
					&& m.GetParameters ().Length == 2 && m.ReturnType == typeof (IQueryable<>).MakeGenericType (m.GetGenericArguments () [1])
					&& m.GetParameters ().Select (p => p.ParameterType).SequenceEqual (new [] { typeof (IQueryable<>).MakeGenericType (m.GetGenericArguments () [0]), typeof (Expression<>).MakeGenericType (typeof (Func<,>).MakeGenericType (m.GetGenericArguments () [0], m.GetGenericArguments () [1])) }))
				.MakeGenericMethod (new [] {typeof (File), typeof (string)});
			
			
			// Builds entities => entities.File.Select(file => file.Guid). The inner lambda is
			// quoted so Select receives it as an expression tree, not as a compiled delegate.
			CleanUpQuery = new QueryAdapter0<Entities, IQueryable<string>> (Expression.Lambda<Func<Entities, IQueryable<string>>> (
				Expression.Call (null, selectMethod,
					 Expression.Property (paramEntities, typeof(Entities).GetMethod ("get_File")),
						Expression.Quote (Expression.Lambda<Func<File, string>> (Expression.Property (paramFile, typeof(File).GetMethod ("get_Guid")), paramFile))), paramEntities));
		}

		private readonly LibraryAdapter libraryAdapter;
        private static QueryAdapter0<Entities, IQueryable<string>> CleanUpQuery;
        private HashSet<string> guidLookUp;
        private System.Collections.Generic.IEnumerator<IDirectoryInfo> directoryEnumerator;
        private IFileSystem fileSystem;
        private Action activeSubTask;
        private int count;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public CleanupTask(LibraryAdapter libraryAdapter, IFileSystem fileSystem)
            : base(Ellemex.Framework.SmmBasics.TaskPriority.Highest)
        {
            try
            {
                this.libraryAdapter = libraryAdapter;
                this.fileSystem = fileSystem;
                this.activeSubTask = this.Initialize;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                if (activeSubTask != null)
                {
                    this.activeSubTask();
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return this.activeSubTask != null;
        }

        public int Count
        {
            get
            {
                return this.count;
            }
        }

        private void Initialize()
        {
            libraryAdapter.Invoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary mediaLibrary)
            {
                // Default string comparer, so a guid is found only on an exact, case-sensitive
                // match.
                guidLookUp = new HashSet<string>(CleanUpQuery.Invoke(mediaLibrary.Entities));
            }, System.Windows.Threading.DispatcherPriority.Normal);

            // SelectMany is lazy, so folders are walked only as MoveNext is called.
            var directoryInfos = libraryAdapter.AllFileStorageFolders
                .SelectMany(item => fileSystem.GetDirectoriesRecursive(new Uri(item)));

            this.directoryEnumerator = directoryInfos.GetEnumerator();
            this.activeSubTask = this.Process;
        }

        /// <summary>
        /// Handles one directory per chunk. Clearing activeSubTask ends the task.
        /// </summary>
        private void Process()
        {
            if (directoryEnumerator.MoveNext())
            {
                RemoveOrphanedFiles(directoryEnumerator.Current);
            }
            else
            {
                this.activeSubTask = null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void RemoveOrphanedFiles(IDirectoryInfo directoryInfo)
        {
            foreach (var fileInfo in directoryInfo.GetFiles())
            {
                string guid = Ellemex.Framework.MediaLibrary.MediaLibrary.GetGuidFromPath(fileInfo.Uri.LocalPath);

                // Files whose path yields no guid are kept. A failed delete is traced, not
                // counted, and the loop goes on.
                if (guid != null && !this.guidLookUp.Contains(guid))
                {
                    try
                    {
                        fileInfo.Delete();
                        ++this.count;
                    }
                    catch (Exception e)
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
            }
        }
	}
}
