using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// This class provides a functionality of search a given collection of objects in active directory
    /// The search is aimed to return the values of the attrbitues requested using one SENDREQUEST for X objects concurrently and NO more tahn Y 
    /// SENRTYTREQUESTS (queries) total as configured. This functionality is much used in GalteMex in case there are a few 1000s or 10s of 1000s of objects (e.g. one user with 20,000 group memberships)
    /// More complex scenarios of attributes would quicky escalate to more complex objects to hold the data in a well designed manner
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ConcurrentActiveDirectoryResolver<T>
    {
        /// <summary>
        /// a collection of the objects to be searched, as values of an attribute
        /// </summary>
        protected class ObjectState
        {
            /// constructor, given a value to search
            public ObjectState(object value)
            {
                // A null value leaves the object without a value, so GetNextBatch never picks it
                // up and neither OnObjectFound nor OnObjectNotFound is ever raised for it.
                if (value == null)
                {
                    // leave both null; later check use HasValue and if it doesn't have, that object won't be searched
                    return;
                }
                
                // The check is on the exact runtime type. Any other type throws ArgumentException
                // inside Resolve's setup loop, before any search thread starts.
                if (value.GetType() == typeof(byte[]))
                     bytes = (byte[])value;
                else if (value.GetType() == typeof(string))
                    str = (string)value;
                else 
                    throw new ArgumentException("search value must be a string or a byte array");
            }

            // a pointer to the original object the attribute was taken from
            internal T userObject;
            // part of optimization - don't search for this object anymore, as result was found 
            internal volatile bool finishedProcessing = false;

            // bytes - one of those, specify the attribute is binary and should be anded byte by byte when search
            private byte[] bytes;
            // str - one of those, specify the attribute is a string property and can be searched for using regular filter search 
            private string str;

            /// <summary>
            /// Does the object have any value?
            /// </summary>
            internal bool HasValue
            {
                get
                {
                    // Objects with no value are skipped when batches are built.
                    return bytes != null || str != null;
                }
            }

            /// <summary>
            /// Adds a value of this attribute value to a search filter
            /// </summary>
            /// <param name="filter"></param>
            internal void AddValueToSearchFilter(StringBuilder filter)
            {
                if (bytes != null)
                {
                    filter.AppendLdapClause(bytes);
                }
                else
                {
                    // Escaping keeps the value from changing the shape of the OR filter. For
                    // example, "a(b" is appended as "a\28b".
                    filter.Append(Utils.EscapeLdapFilterValue(str));
                }
            }

            /// <summary>
            /// We need to know what kind of an item is it (byte array, or string?)
            /// </summary>
            internal Type ValueType
            {
                get
                {
                    // Also reports string for a null-valued object, but such an object never
                    // reaches a batch.
                    return bytes != null ? typeof(byte[]) : typeof(string);
                }
            }

            // check if an object searched for matches an object we queried from active directory (just a comparisson)
            internal bool DoesMatch(object objFoundValue)
            {
                // The found value must have the same kind as this object's value; a string is cast
                // to byte[] here and fails.
                if (bytes != null)
                {
                    byte[] bytes2 = (byte[])objFoundValue;
                    if (bytes2.Length != bytes.Length)
                        return false;
                    for (int i = 0; i < bytes2.Length; i++)
                        if (bytes2[i] != bytes[i])
                            return false;
                    return true;
                }
                else
                {
                    // Strings match case-insensitively, so "Abc" found in the directory matches a
                    // searched "abc". str is non-null here because only objects with a value are
                    // batched.
                    return str.Equals((string)objFoundValue, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        

        // common log for all instantiations of the class
        private static log4net.ILog log = log4net.LogManager.GetLogger("GalteMex.ActiveDirectory.Library.ConcurrentActiveDirectoryResolver<" + typeof(T).Name + ">");

        /// <summary>
        /// Upper bound of OR clauses per request. For example, 12 objects in one thread's range
        /// become requests of 5, 5 and 2 clauses.
        /// </summary>
        private const int SEARCH_BATCH_SIZE = 5;

        // callbacks for objects found and not found
        public delegate void ObjectFoundCallback(T obj, SearchResultEntry entry);
        public delegate void ObjectNotFoundCallback(T obj);
        public delegate object ObjectToSearchAttribute(T obj);

        /// <summary>
        /// Both events are raised on the worker threads, so handlers for different batches can run
        /// at the same time and must tolerate concurrent calls.
        /// </summary>
        public event ObjectFoundCallback OnObjectFound;
        public event ObjectNotFoundCallback OnObjectNotFound;

        // a way to control SearchRequest.Controls, aimed mostly at paged search and setting the searchbase at where the search will be done (e.g. within which domain / container etc)
        public DirectoryControlCollection ExtendedControls
        {
            get { return _ExtendedControls; }
        }
        private DirectoryControlCollection _ExtendedControls = new DirectoryControlCollection();

        /// <summary>
        /// Look up a collection of objects, getting their attbitues.
        /// The advantage of using the class appears when there are many objects (100s of 1000s of users) and we don't want sequential execution OR many connections (a pair per object in the brute force solutoin).
        /// Instead, a.d. requests are concurrent via a fixed number of threads, each executing groups of 5 objects per a search request (as an OR filter). 
        /// </summary>
        /// <param name="searchFieldName">field to search by</param>
        /// <param name="attributesToReturn">to get for the object</param>
        /// <param name="userObjects">objects to search when merged with funcObjectToSearchAttriubte. each object is searched for separately</param>
        /// <param name="funcObjectToSearchAttribute">Allows each object to produce the filed value to search (that might depend on the object's field)</param>
        public void Resolve(string searchFieldName, string[] attributesToReturn, ICollection<T> userObjects, ObjectToSearchAttribute funcObjectToSearchAttribute)
        {
            log.DebugFormat("resolving {0} user objects by attribute {1}", userObjects.Count, searchFieldName);

            // allocate list form thoer construction, collectinoa adn state updated when object is found. Allos later querying which if found / not found.
            List<ObjectState> objects = new List<ObjectState>(userObjects.Count);
            foreach (T o in userObjects)
            {
                // The search value is computed once per object, on the calling thread, before any
                // search starts.
                ObjectState os = new ObjectState(funcObjectToSearchAttribute(o));
                os.userObject = o;
                objects.Add(os);
            }

            // always include the search field in the results attributes to return
            if (!Array.Exists(attributesToReturn, s => s.Equals(searchFieldName, StringComparison.OrdinalIgnoreCase)))
            {
                // The search field must be in every result, because each entry is mapped back to
                // its object by that attribute's value. For example, ["mail"] searched by "cn"
                // becomes ["mail","cn"].
                attributesToReturn = (new List<string>(attributesToReturn) { searchFieldName }).ToArray();
            }
            log.Debug("  returning attributes " + String.Join(",", attributesToReturn));

            // prepare for the threads that will do the concurrent searches
            List<ThreadParams> tp = GetThreadParams(objects);

            // allocate a delegate for each thread to be executed with per thread paramters
            ThreadFuncDelegate[] threadFuncs = new ThreadFuncDelegate[tp.Count];
            IAsyncResult[] asyncResults = new IAsyncResult[tp.Count];

            // insert the search scope
            for (int i = 0; i < tp.Count; i++)
            {
                ThreadParams th = tp[i];
                // These assignments overwrite anything the derived class put in these two fields.
                th.searchAttribute = searchFieldName;
                th.attributesToReturn = attributesToReturn;
                // Each delegate instance is kept so EndInvoke can be called on the same instance
                // that began the call.
                threadFuncs[i] = ThreadFunc;
                asyncResults[i] = threadFuncs[i].BeginInvoke(th, null, null);
            }

            log.DebugFormat("   started {0} asynchronous operations", asyncResults.Length);
            foreach (IAsyncResult ar in asyncResults)
            {
                // All threads are waited for before any EndInvoke. This way no search is still
                // running, or firing events, when a failure is rethrown below.
                ar.AsyncWaitHandle.WaitOne();
            }
            log.Debug("   async operations complete - going to collect results");
            for (int i = 0; i < tp.Count; i++)
            {
                // Only the first failing thread in index order is rethrown here. The others'
                // exceptions are only in the log.
                threadFuncs[i].EndInvoke(asyncResults[i]); // let thread exceptions bubble to the outermost thread handlers, with this call.
            }

            log.Debug("   async operations joined");
        }

        /// <summary>
        /// here we do the number-crunching for a thread. Parameters provided with all context management taken care of (e.g. connections reused and closed / disposed when appropriate)
        /// </summary>
        /// <param name="p"></param>
        private void ThreadFunc(ThreadParams p)
        {
            try
            {
                log.Debug("thread started");
                // One list is reused for every batch; GetNextBatch clears it each time.
                List<ObjectState> batch = new List<ObjectState>(SEARCH_BATCH_SIZE);
                int currentIndex = p.startIndex;

                while (true)
                {
                    // collect a batch
                    GetNextBatch(batch, p, ref currentIndex);
                    // An empty batch means this thread's index range has no unfinished object with
                    // a value left.
                    if (batch.Count == 0)
                        break;

                    // build a search filter out of it
                    StringBuilder filter = new StringBuilder();
                    // Shape is "(|(attr=v1)(attr=v2)...)". A single object still gets the "(|...)"
                    // wrapper, which is valid.
                    filter.Append("(|");
                    foreach (ObjectState os in batch)
                    {
                        filter.Append("(");
                        filter.Append(p.searchAttribute);
                        filter.Append("=");
                        os.AddValueToSearchFilter(filter);
                        filter.Append(")");
                    }
                    filter.Append(")");

                    log.DebugFormat("searching {0} objects with filter {1}", batch.Count, filter);

                    // search this batch in AD
                    SearchRequest sr = new SearchRequest(p.searchBase, filter.ToString(),
                        SearchScope.Subtree, p.attributesToReturn);

                    // maybe some paging params in it?
                    if (p.extendedControls != null)
                    {
                        // The same control instances are added to every request this thread sends.
                        sr.Controls.AddRange(p.extendedControls);
                    }

                    try
                    {
                        SearchResponse response = (SearchResponse)p.conn.SendRequest(sr);
                        log.DebugFormat("   got result with {0} entries", response.Entries.Count);

                        // Got a batch result. Find in batch elements which object were retrieved and update assets
                        foreach (SearchResultEntry entry in response.Entries)
                        {
                            // what result value pertains to the SEARCHED attribute name?

                            Array foundValues = entry.Attributes[p.searchAttribute].GetValues(batch[0].ValueType);

                            // A result carrying several values for the search attribute can't be
                            // tied to one object, so it aborts the thread. Values are read as the
                            // first batch item's type, so all search values in one run should be
                            // of one kind.
                            if (foundValues.Length != 1)
                            {
                                throw new GalteMexActiveDirectoryException("result search attribute not single valued but {0}-valued..", foundValues.Length);
                            }

                            object foundValue = foundValues.GetValue(0);

                            // compare it to every object in the batch - which one has this value for this attribute? that's the object that produced this result!
                            bool found = false;
                            // Matching continues past the first hit, so several objects with the
                            // same search value are all reported found for the same entry.
                            foreach (ObjectState os2 in batch)
                            {
                                if (os2.DoesMatch(foundValue))
                                {
                                    found = true;
                                    log.DebugFormat("   reporting found: {0}", os2.userObject);
                                    if (OnObjectFound != null)
                                        OnObjectFound(os2.userObject, entry);
                                    // Set after the callback. Other threads read this flag under
                                    // the list lock and stop batching the object.
                                    os2.finishedProcessing = true;
                                }
                            }

                            if (!found)
                            {
                                // An entry that matches no batch value aborts the whole thread.
                                throw new GalteMexActiveDirectoryException("resultant object wasn't searched for!");
                            }
                        }
                    }
                    catch (DirectoryOperationException e)
                    {
                        // this is an "error", but we don't really care
                        if (e.Response.ResultCode != ResultCode.NoSuchObject)
                        {
                            // Any directory error other than NoSuchObject ends this thread and
                            // fails Resolve. NoSuchObject is treated as an empty result.
                            throw; // rethrow
                        }
                        log.Debug("   nothing found");
                    }

                    // object in batch which was not found? - signal it
                    // make sure to separate between non-finish entry processing and no found entry

                    foreach (ObjectState os in batch)
                    {
                        // Objects not found are never marked finished. Any other thread whose
                        // index range covers them can still batch them again.
                        if (!os.finishedProcessing)
                        {
                            if (p.finishProcessingIfNotFound)
                            {
                                log.DebugFormat("   reporting not found: {0}", os.userObject);
                                if (OnObjectNotFound != null)
                                    OnObjectNotFound(os.userObject);
                            }
                            else
                            {
                                log.DebugFormat("   not found but not reporting: {0}", os.userObject);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception reaches Resolve through EndInvoke.
                log.Error("thread hit an exception", e);
                throw; // rethrow to the invocation context
            }
            finally
            {
                // Only connections this thread owns are disposed. A connection shared between
                // threads must have disposeConn false.
                if (p.disposeConn)
                {
                    // don't leave connection partially open
                    p.conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Clears "batch" of its contents, then collects up to "SEARCH_BATCH_SIZE" objects into "batch", each object could be due searching,
        /// by following the parameters provided in "p" and starting at the object index specified by "currentIndex"
        /// </summary>
        private static void GetNextBatch(List<ObjectState> batch, ThreadParams p, ref int currentIndex)
        {
            batch.Clear();
            // The lock serializes batch selection among threads that share one object list.
            lock (p.objects)
            {
                // Walks startIndex, startIndex+increment, and so on. For example, start 1 and
                // increment 3 over 10 objects visits 1, 4, 7. Increment must not be zero.
                while (currentIndex >= 0 && currentIndex < p.objects.Count)
                {
                    // Returns before advancing, so the next call resumes at the first unvisited
                    // index.
                    if (batch.Count == SEARCH_BATCH_SIZE)
                        return;

                    ObjectState os = p.objects[currentIndex];
                    // Skips objects already found by any thread, and objects without a value.
                    if (!os.finishedProcessing && os.HasValue)
                    {
                        batch.Add(os);
                    }
                    currentIndex += p.increment;
                }
            }
        }

        /// <summary>
        /// Provides the base interface to use the concurrent search mechanism with parameters tailored for the kind of search we would like to perform
        /// Derived classes, providing detailed info as to what object attributes are to be search are based on this base class' vitrual functionalities.
        /// </summary>
        /// <param name="objects"></param>
        /// <returns></returns>
        protected abstract List<ThreadParams> GetThreadParams(List<ObjectState> objects);

        /// <summary>
        /// Per-thread work description produced by GetThreadParams. Threads may share an object
        /// list, but each needs its own stride position.
        /// </summary>
        protected class ThreadParams
        {
            // allows derived classes to pass in filters on attrbiute search
            internal string searchAttribute { get; set; }

            // set by a base class to define which result attributes to return
            internal string[] attributesToReturn { get; set; }

            // set by a derived class - containd the A.D. search parameters when searching the objects
            internal List<ObjectState> objects { get; set; }
            internal int startIndex { get; set; }
            /// <summary>
            /// Distance between indices visited by one thread. A negative value walks downward and
            /// stops below 0.
            /// </summary>
            internal int increment { get; set; }
            /// <summary>
            /// When false, objects left unfound in a batch are only logged, with no event.
            /// </summary>
            internal bool finishProcessingIfNotFound { get; set; }
            internal LdapConnection conn { get; set; }
            /// <summary>
            /// True hands ownership of conn to the thread, which disposes it when the thread ends.
            /// </summary>
            internal bool disposeConn { get; set; }
            internal string searchBase { get; set; }
            internal DirectoryControlCollection extendedControls { get; set; }
        }

        // delegates
        private delegate void ThreadFuncDelegate(ThreadParams p);
    }
}
