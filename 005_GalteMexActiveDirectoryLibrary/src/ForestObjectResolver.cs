using System;
using System.Collections.Generic;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Resolves objects anywhere in the forest: every worker thread gets its own connection to a
    /// global catalog and searches from the forest root (null search base). Thread i looks at the
    /// objects i, i+N, i+2N... so each object belongs to exactly one thread, which reports it as
    /// not found when its search returns nothing.
    /// </summary>
    public class ForestObjectResolver<T> : ConcurrentActiveDirectoryResolver<T>
    {
        private const int MAX_THREADS = 4;

        protected override List<ThreadParams> GetThreadParams(List<ObjectState> objects)
        {
            int threads = Math.Min(MAX_THREADS, objects.Count);
            var result = new List<ThreadParams>(threads);
            try
            {
                for (int i = 0; i < threads; i++)
                {
                    result.Add(new ThreadParams
                    {
                        objects = objects,
                        startIndex = i,
                        increment = threads,
                        finishProcessingIfNotFound = true,
                        conn = DirectoryUtils.MakeConnectionToGlobalCatalog(),
                        disposeConn = true,
                        searchBase = null,
                        extendedControls = ExtendedControls
                    });
                }
            }
            catch
            {
                // No thread has started yet, so the connections already made are closed here.
                foreach (ThreadParams p in result)
                    p.conn.Dispose();
                throw;
            }
            return result;
        }
    }
}
