using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Bitmap cache with a default budget of 100 MB that also tracks which keys have been
    /// invalidated without removing their images.
    /// </summary>
    public class PerseusBitmapCache : PerseusMemoryLimitedCache<Bitmap>
    {
        public const long DefaultMaximumCacheSize = 100 * 1024 * 1024; // 100 MB

        /// <summary>
        /// The invalid-key list is not locked by the base cache's lock; the hooks below run inside
        /// it, but Invalidate and IsInvalid run outside it, so every use also locks the list.
        /// </summary>
        private IList<string> invalidBitmapKeys = new List<string>();

        // Image class constructor imageMemoryOverhead amount of memory for every 
        // created object - assume this for every image to be on the safe side
        private const long ImageMemoryOverhead = 1024;

        public PerseusBitmapCache()
            : base(DefaultMaximumCacheSize)
        { }

        public PerseusBitmapCache(long maximumCacheSize)
            : base(maximumCacheSize)
        { }

        protected override long SizeOf(Bitmap item)
        {
            if (item == null)
            {
                return ImageMemoryOverhead;
            }

            // pixels * number of bytes in pixels + image overhead
            long size =
                (long)Image.GetPixelFormatSize(item.PixelFormat) *
                item.Width * item.Height / 8 + ImageMemoryOverhead;

            return size;
        }

        protected override void OnCleared()
        {
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Clear();
            }
            base.OnCleared();
        }

        protected override void OnAdded(string uniqueKey, Bitmap item)
        {
            base.OnAdded(uniqueKey, item);

            // A key that is added again starts as valid.
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Remove(uniqueKey);
            }
        }

        protected override void OnRemoved(string uniqueKey)
        {
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Remove(uniqueKey);
            }

            base.OnRemoved(uniqueKey);
        }

        protected override void OnMoved(string srcKey, string destKey)
        {
            // The invalid flag follows the entry to its new key.
            lock (invalidBitmapKeys)
            {
                if (invalidBitmapKeys.Remove(srcKey))
                {
                    invalidBitmapKeys.Add(destKey);
                }
            }

            base.OnMoved(srcKey, destKey);
        }

        /// <summary>
        /// Mark the image with the specified caching key.
        /// </summary>
        public void Invalidate(string key)
        {
            lock (invalidBitmapKeys)
            {
                if (!invalidBitmapKeys.Contains(key))
                {
                    invalidBitmapKeys.Add(key);
                }
            }
        }


        /// <summary>
        /// Mark all cached images.
        /// </summary>
        public void InvalidateAll()
        {
            foreach (string key in Keys)
            {
                Invalidate(key);
            }
        }


        /// <summary>
        /// Check whether the image with the specified caching key is invalid.
        /// </summary>
        public bool IsInvalid(string key)
        {
            lock (invalidBitmapKeys)
            {
                return invalidBitmapKeys.Contains(key);
            }
        }
    }
}
