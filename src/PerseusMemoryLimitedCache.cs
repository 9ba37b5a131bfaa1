using System;
using System.Collections.Generic;
using Rendario.Common.Cache;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Cache of disposable items keyed by string, bounded by a byte budget computed through SizeOf.
    /// Every public member locks cacheSyncRoot, except Keys, which returns the live key collection
    /// without locking.
    /// </summary>
    public abstract class PerseusMemoryLimitedCache<T>
        where T : class, IDisposable
    {
        private readonly object cacheSyncRoot = new object();

        private Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        private long maximumCacheSize;

        private bool disposed;

        protected PerseusMemoryLimitedCache(long maximumCacheSize)
        {
            this.maximumCacheSize = maximumCacheSize;
        }

        /// <summary>
        /// Must return the byte cost of one item; it is called once on Add and the result is fixed
        /// for the life of the entry.
        /// </summary>
        protected abstract long SizeOf(T item);

        /// <summary>
        /// Returns the current size of the cache in bytes.
        /// </summary>
        public long CurrentCacheSize { get; private set; }

        /// <summary>
        /// Returns the average item size. If the cache contains no entries, the return value will be 0.
        /// </summary>
        private long AverageItemSize
        {
            get
            {
                lock (cacheSyncRoot)
                {
                    if (cache.Count == 0)
                    {
                        return 0;
                    }

                    // Integer division, so 10 entries totalling 1005 bytes give 100.
                    return CurrentCacheSize / cache.Count;
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum size in bytes.
        /// </summary>
        public long MaximumCacheSize
        {
            get
            {
                return maximumCacheSize;
            }

            set
            {
                lock (cacheSyncRoot)
                {
                    maximumCacheSize = value;
                }
            }
        }

        /// <summary>
        /// Removes all items from the cache.
        /// </summary>
        public void Clear()
        {
            lock (cacheSyncRoot)
            {
                foreach (var kvp in cache)
                {
                    kvp.Value.Dispose();
                }

                cache.Clear();
                CurrentCacheSize = 0;
                OnCleared();
            }
        }

        protected virtual void OnCleared()
        {
        }

        /// <summary>
        /// Checks if an item is cached.
        /// </summary>
        /// <param name="uniqueKey">Key of the item.</param>
        /// <returns>True if the item is cached.</returns>
        public bool IsCached(string uniqueKey)
        {
            var isCached = false;

            lock (cacheSyncRoot)
            {
                // Throws ArgumentNullException for a null key, as Dictionary does.
                if (cache.ContainsKey(uniqueKey))
                {
                    isCached = true;
                }
            }

            return isCached;
        }

        /// <summary>
        /// Checks if an item is cached and returns the cache key.
        /// </summary>
        /// <param name="item">Item of the cache.</param>
        /// <param name="cacheKey">Key of the item.</param>
        /// <returns>True if the item is cached.</returns>
        public bool IsCached(T item, out string cacheKey)
        {
            cacheKey = null;

            lock (cacheSyncRoot)
            {
                // Linear scan compared with Equals, so the cost grows with the number of entries.
                foreach (var kvp in cache)
                {
                    var bitmap = kvp.Value.Item;
                    if (bitmap.Equals(item))
                    {
                        cacheKey = kvp.Key;
                        break;
                    }
                }
            }

            return cacheKey != null;
        }

        /// <summary>
        /// Gets an item from the cache.
        /// </summary>
        /// <param name="uniqueKey">Key of the item.</param>
        /// <returns>Cached object or null.</returns>
        public Reference<T> Get(string uniqueKey)
        {
            Reference<T> item = null;

            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    var entry = cache[uniqueKey];
                    // The caller receives a new reference and must dispose it; while it is held,
                    // the entry is not free for GetFreeItem.
                    item = entry.AddReference();
                    entry.LastAccessed = DateTime.Now;
                }
            }

            return item;
        }

        /// <summary>
        /// Adds an item to the cache.
        /// </summary>
        /// <param name="uniqueKey">Key of the item.</param>
        /// <param name="item">Object.</param>
        /// <returns>True if the item was added successfully.</returns>
        public bool Add(string uniqueKey, T item)
        {
            lock (cacheSyncRoot)
            {
                // A key that is already present leaves the existing entry untouched and still
                // returns true.
                if (!cache.ContainsKey(uniqueKey))
                {
                    var entry = new CacheEntry(item, SizeOf(item));

                    // Do nothing if the new entry alone exceeds cache limits.
                    if (entry.MemorySize > MaximumCacheSize)
                    {
                        return false;
                    }

                    // Eviction runs before the insert, so the new entry is never picked as the
                    // oldest one to drop.
                    EnsureCacheSpace(entry);

                    cache.Add(uniqueKey, entry);
                    // Recomputed from all entries instead of incremented, because eviction does
                    // not update CurrentCacheSize itself.
                    CurrentCacheSize = CalcCacheSize();
                    OnAdded(uniqueKey, item);
                }
            }

            return true;
        }

        protected virtual void OnAdded(string uniqueKey, T item)
        {
        }

        /// <summary>
        /// Changes the cache key of an item.
        /// </summary>
        /// <param name="srcKey">Source key.</param>
        /// <param name="destKey">Destination key.</param>
        /// <returns>True if the item was successfully moved.</returns>
        public bool Move(string srcKey, string destKey)
        {
            lock (cacheSyncRoot)
            {
                // Fails when the destination already exists, so an entry is never overwritten;
                // size and access time stay the same.
                if (cache.ContainsKey(srcKey) && !cache.ContainsKey(destKey))
                {
                    var entry = cache[srcKey];
                    cache.Remove(srcKey);
                    cache.Add(destKey, entry);

                    OnMoved(srcKey, destKey);
                    return true;
                }
            }

            return false;
        }

        protected virtual void OnMoved(string srcKey, string destKey)
        {
        }

        /// <summary>
        /// Swaps two cache entries.
        /// </summary>
        /// <param name="key1">Key of first entry.</param>
        /// <param name="key2">Key of second entry.</param>
        /// <returns>True if swap was successful.</returns>
        public bool Swap(string key1, string key2)
        {
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(key1) && cache.ContainsKey(key2))
                {
                    // Both entries are read before either key is reassigned, so the keys simply
                    // exchange their entries, and a key swapped with itself keeps its entry.
                    var entry1 = cache[key1];
                    var entry2 = cache[key2];

                    cache[key1] = entry2;
                    cache[key2] = entry1;

                    OnSwapped(key1, key2);
                    return true;
                }
            }

            return false;
        }

        protected virtual void OnSwapped(string key1, string key2)
        {
        }

        /// <summary>
        /// Removes an item from the cache.
        /// </summary>
        /// <param name="uniqueKey">Key of the item.</param>
        /// <returns>True if the item was removed successfully.</returns>
        public bool Remove(string uniqueKey)
        {
            var removedSuccessfully = false;

            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    // The entry is disposed before its size is read; MemorySize remains readable
                    // after Dispose.
                    cache[uniqueKey].Dispose();
                    CurrentCacheSize -= cache[uniqueKey].MemorySize;

                    removedSuccessfully = cache.Remove(uniqueKey);

                    OnRemoved(uniqueKey);
                }
            }

            return removedSuccessfully;
        }

        protected virtual void OnRemoved(string uniqueKey)
        {
        }

        /// <summary>
        /// Removes an item from the cache and returns it.
        /// </summary>
        /// <returns>Cached object or null.</returns>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable)
        {
            return GetFreeItem(isItemSuitable, TimeSpan.FromSeconds(15));
        }

        public delegate bool IsItemSuitableDelegate(T item);

        /// <summary>
        /// Removes an item from the cache and returns it.
        /// </summary>
        /// <param name="isItemSuitable">
        /// Constraint delegate to specify which items are suitable to be removed and
        /// returned.
        /// </param>
        /// <param name="protectedTime">
        /// Time since last usage of the item in which it is protected from GC but only
        /// when cache is not full.
        /// </param>
        /// <returns>Cached object or null.</returns>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable, TimeSpan protectedTime)
        {
            lock (cacheSyncRoot)
            {
                // Entries accessed after this moment are protected, for example the last 15
                // seconds with the default overload.
                var protectedTimeUntil = DateTime.Now - protectedTime;

                // If currently there is still space in the cache, don't free an
                // item even when there are available ones.
                if (AverageItemSize + CurrentCacheSize <= maximumCacheSize)
                {
                    return null;
                }

                // First, mark all eligible items as removable.
                foreach (var entry in cache)
                {
                    // Only entries whose sole reference is the cache's own, which are older than
                    // the protection window and which the caller accepts are candidates.
                    if (entry.Value.IsFree() &&
                        entry.Value.LastAccessed < protectedTimeUntil &&
                        isItemSuitable(entry.Value.Item))
                    {
                        entry.Value.Mark();
                    }
                    else
                    {
                        entry.Value.Unmark();
                    }
                }

                // Find the oldest item.
                string oldestKey = null;
                CacheEntry oldestEntry = null;
                // Start value lies in the future, so any marked entry is older.
                var oldestTime = DateTime.Now.AddMonths(1);
                foreach (var kvp in cache)
                {
                    if (kvp.Value.IsMarked() &&
                        kvp.Value.LastAccessed < oldestTime)
                    {
                        oldestTime = kvp.Value.LastAccessed;
                        oldestKey = kvp.Key;
                        oldestEntry = kvp.Value;
                    }
                }

                // Remove markers.
                foreach (var entry in cache)
                {
                    // Markers are cleared so that no state is left over for the next call.
                    entry.Value.Unmark();
                }

                if (oldestKey != null)
                {
                    var imageToKeep = oldestEntry.Item;

                    CurrentCacheSize -= oldestEntry.MemorySize;
                    cache.Remove(oldestKey);
                    OnRemoved(oldestKey);

                    return imageToKeep;
                }
            }

            return null;
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return cache.Keys;
            }
        }

        private long CalcCacheSize()
        {
            long size = 0;

            foreach (var cacheEntry in cache.Values)
            {
                size += cacheEntry.MemorySize;
            }

            return size;
        }

        /// <summary>
        /// Evicts only when the new entry would push the total above the maximum.
        /// </summary>
        private void EnsureCacheSpace(CacheEntry newEntry)
        {
            if (CurrentCacheSize + newEntry.MemorySize > MaximumCacheSize)
            {
                // The target leaves exactly enough room for the new entry, e.g. a limit of 100 and
                // a new entry of 30 gives a target of 70.
                ReleaseCacheItems(MaximumCacheSize - newEntry.MemorySize);
            }
        }

        private void ReleaseCacheItems(long targetSize)
        {
            // A negative target is clamped to 0, which means evicting everything.
            if (targetSize < 0)
            {
                targetSize = 0;
            }

            long currentSize = CurrentCacheSize;
            // Works on a local total; the caller recomputes the real size afterwards.
            while (currentSize > targetSize)
            {
                var key = GetOldestEntry();
                if (key != null)
                {
                    var value = cache[key];
                    currentSize -= value.MemorySize;
                    cache.Remove(key);
                    OnRemoved(key);
                    // Disposing drops the cache's reference, so the resource goes only once
                    // outstanding references are released.
                    value.Dispose();
                }
                else
                {
                    // An empty cache ends the loop.
                    currentSize = 0;
                }
            }
        }

        private string GetOldestEntry()
        {
            string oldestKey = null;
            // Any entry accessed before tomorrow qualifies, so the least recently accessed key is
            // returned, or null when the cache is empty.
            var lastAccessed = DateTime.Now.AddDays(1);

            foreach (var entry in cache)
            {
                if (entry.Value.LastAccessed < lastAccessed)
                {
                    lastAccessed = entry.Value.LastAccessed;
                    oldestKey = entry.Key;
                }
            }

            return oldestKey;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                lock (cacheSyncRoot)
                {
                    disposed = true;

                    // The finalizer path passes false and leaves entries alone, since they may
                    // already be finalized.
                    if (disposing && cache != null)
                    {
                        Clear();
                    }

                    // After disposal the cache field is null, so later calls that use it throw.
                    cache = null;
                }
            }
        }

        // This destructor will run only if the Dispose method does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~PerseusMemoryLimitedCache()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of readability and maintainability.
            Dispose(false);
        }

        private class CacheEntry : IDisposable
        {
            private readonly SharedDisposable<T> sharedDisposable;

            private bool marked;

            private bool disposed;

            public CacheEntry(T item, long memorySize)
            {
                // Wraps the item in a reference-counted holder whose first reference belongs to
                // the cache; IsFree treats a count of 1 as no outside users.
                sharedDisposable = new SharedDisposable<T>(item, Guid.NewGuid());
                MemorySize = memorySize;
                LastAccessed = DateTime.Now;
                marked = false;
            }

            public long MemorySize { get; private set; }

            public DateTime LastAccessed { get; set; }

            public T Item
            {
                get
                {
                    return sharedDisposable.Resource;
                }
            }

            public bool IsMarked()
            {
                return marked;
            }

            public void Mark()
            {
                marked = true;
            }

            public void Unmark()
            {
                marked = false;
            }

            public bool IsFree()
            {
                return sharedDisposable.GetNumReferences() == 1;
            }

            public void Dispose()
            {
                if (!disposed)
                {
                    sharedDisposable.Dispose();
                    disposed = true;
                }
            }

            public Reference<T> AddReference()
            {
                return sharedDisposable.AddReference();
            }
        }
    }
}
