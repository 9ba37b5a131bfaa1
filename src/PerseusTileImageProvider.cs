/*
 * Serves the tile images of an image pyramid, where each tile is a file whose path comes from a
 * template filled with level, column and row. Tiles are kept in a bitmap cache keyed by that full
 * path, and every cache access happens under a lock on the cache. GetImage returns cached tiles at
 * once and queues reloads for invalidated ones. A background thread started by the constructor
 * drains the request queue, loads files into recycled bitmaps and reports each result through the
 * QueuedImageLoaded or QueuedImageError event. Save, delete, move and invalidate keep disk files
 * and cache entries in step, and with keepTopmost the cache reference to tile (0,0,0) is held so
 * that tile stays loaded.
 */
namespace Rendario.Applications.Common
{
    // System.
    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.IO;
    using System.Configuration;
    using System.Runtime;
    using System.Collections.Generic;

    // System.Drawing.
    using System.Drawing;
    using System.Drawing.Imaging;

    // System.Windows.Media.Imaging
    using System.Windows.Media.Imaging;

    // Rendario namespaces.
    using Rendario.Applications.Common.Utils;
    using Rendario.Common;

    // logging
    using Rendario.Logging;

    // caching
    using Rendario.Common.Cache;

    // pyramid
    using Rendario.Applications.Common.Pyramid;

    public class PerseusTileImageProvider : ITileImageProvider, IBusy, IDisposable
    {
        #region Fields

        /// <summary>
        /// Root directory joined to every generated path. It is also the prefix that
        /// InvalidateCache and DeleteCache use to pick this provider's entries out of a cache that
        /// other providers may share.
        /// </summary>
        private readonly string fileSystemLocation;
        /// <summary>
        /// True only when the constructor created the cache itself. Dispose disposes the cache only
        /// in that case, so a cache passed in stays usable by its owner.
        /// </summary>
        private readonly bool privateCache;
        /// <summary>
        /// Keys are the full file paths from GenerateFilename. Values are handed out as Reference
        /// objects that the receiver must dispose.
        /// </summary>
        private readonly PerseusBitmapCache imageCache;
        /// <summary>
        /// Keyed by file path, so QueueLoad keeps at most one pending request per tile. Callers
        /// lock on the queue object itself before touching it.
        /// </summary>
        private Queue<string, ImageLoadRequest> imageLoadRequestQueue;
        /// <summary>
        /// Set by Dispose. The load thread waits on it together with the queue's not-empty handle
        /// and leaves its loop when it is set.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private Thread imageLoadThread;
        /// <summary>
        /// In-memory pixel format. New tile bitmaps are created with it, loaded images are
        /// converted to it, and it is part of the match when a cached bitmap is recycled.
        /// </summary>
        private PixelFormat format = PixelFormat.Format32bppArgb;
        /// <summary>
        /// Pixel format written to disk. Undefined means not yet known; it is read from tile
        /// (0,0,0) at start-up or taken from the first image saved.
        /// </summary>
        private PixelFormat diskFormat;
        private bool keepTopmost;
        /// <summary>
        /// Extra cache reference to the level 0 tile, held while keepTopmost is on. Every path that
        /// replaces or drops it disposes the old reference first, so only one pin is held at a
        /// time.
        /// </summary>
        private Reference<Bitmap> topmostImageReference;
        /// <summary>
        /// Stays None unless the TiffCompressOption app setting names another value. It is used
        /// only when saving .tif or .tiff files.
        /// </summary>
        private TiffCompressOption tiffCompression = TiffCompressOption.None;

        /// <summary>
        /// Shared by all instances and incremented once per instance to give each load thread a
        /// distinct name suffix.
        /// </summary>
        private static int threadNameId;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Creates a private cache of 100L * 1024 * 1024, that is 104,857,600, passed to the
        /// PerseusBitmapCache constructor.
        /// </summary>
        public PerseusTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
            : this(fileSystemLocation, tileSize, filePathTemplate, 100L * 1024 * 1024, keepTopmost)
        {
        }

        public PerseusTileImageProvider(
            string fileSystemLocation,
            Size tileSize,
            string filePathTemplate,
            long cacheSize,
            bool keepTopmost = false)
            : this(
                fileSystemLocation,
                tileSize,
                filePathTemplate,
                new PerseusBitmapCache(cacheSize),
                keepTopmost)
        {
            // Runs after the chained constructor, so Initialize has already started the thread by
            // the time the cache is marked as owned here.
            this.privateCache = true;
        }

        public PerseusTileImageProvider(
            string fileSystemLocation,
            Size tileSize,
            string filePathTemplate,
            PerseusBitmapCache cache,
            bool keepTopmost = false)
        {
            this.imageCache = cache;
            this.fileSystemLocation = fileSystemLocation;
            this.keepTopmost = keepTopmost;
            this.TileSize = tileSize;
            this.FilePathTemplate = filePathTemplate;
            // Must be Undefined before Initialize, because a failed probe of tile (0,0,0) and
            // ConvertSavedImageToDiskFormat both rely on Undefined meaning unknown.
            this.diskFormat = PixelFormat.Undefined;

            this.Initialize();
        }

        private void Initialize()
        {
            // The quit event and the queue are created before the thread starts, because
            // ImageLoadThread waits on both as soon as it runs.
            this.quitWorkerThreads = new ManualResetEvent(false);

            // Generate unique name for each instance so that the thread owned by the instance can be found easier.
            int threadindex = PerseusTileImageProvider.threadNameId++;

            this.imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();
            this.imageLoadThread = new Thread(this.ImageLoadThread)
            {
                Name = "PerseusTileImageProvider_Pyramid_ImageLoadThread" + threadindex,
                IsBackground = true
            };
            this.imageLoadThread.Start();

            // Probes the file for tile (0,0,0). If it is missing or unreadable, the format stays
            // Undefined and is fixed by the first SaveImage.
            this.DiskFormat = this.GetImageFormat(0, 0, 0);

            // The value is parsed case-insensitively, so "lzw" and "Lzw" both match
            // TiffCompressOption.Lzw. An empty or absent setting keeps None.
            string tco = System.Configuration.ConfigurationManager.AppSettings["TiffCompressOption"];
            if (!string.IsNullOrEmpty(tco))
            {
                try
                {
                    this.tiffCompression = (TiffCompressOption)Enum.Parse(typeof(TiffCompressOption), tco, true);
                }
                catch(Exception ex)
                {
                    // A value that is not a member of the enum makes construction throw, with the
                    // parse error kept as the inner exception.
                    throw new System.Exception(string.Format("Incorrect tiff compression option '{0}' used in the application .config file.", tco), ex);
                }
            }

            // Starts loading the topmost tile at once, so the worker pins it through
            // LoadImageRecycleCache with keepAsTopmost set.
            if (this.keepTopmost)
            {
                this.QueueLoad(0, 0, 0);
            }
        }

        #endregion Constructors

        #region Private methods.

        /// <summary>
        /// Fills the placeholders and joins the result to the root. For example, the template
        /// "{l}\{c}_{r}.png" with level 2, column 5 and row 3 becomes "2\5_3.png" under
        /// fileSystemLocation. Placeholders missing from the template are simply not replaced. The
        /// result is the file path and also the cache and queue key.
        /// </summary>
        public static string GenerateFilename(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            string filename;

            filename = filepathTemplate;

            filename = filename.Replace("{l}", level.ToString());
            filename = filename.Replace("{c}", column.ToString());
            filename = filename.Replace("{r}", row.ToString());

            filename = System.IO.Path.Combine(fileSystemLocation, filename);

            return filename;
        }

        private string GenerateFilename(int level, int column, int row)
        {
            return GenerateFilename(this.fileSystemLocation, this.FilePathTemplate, level, column, row);
        }

        /// <summary>
        /// Reads only the image parameters of the tile file through ImageUtilities and reports
        /// Undefined whenever that read does not succeed.
        /// </summary>
        public static PixelFormat GetImageFormat(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            var filename = GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row);
            int width, height;
            PixelFormat pixelFormat;

            bool success = ImageUtilities.GetImageParameters(filename, out width, out height, out pixelFormat);
            if (success)
            {
                return pixelFormat;
            }
            else
            {
                return PixelFormat.Undefined;
            }
        }

        private PixelFormat GetImageFormat(int level, int column, int row)
        {
            var filename = this.GenerateFilename(level, column, row);
            int width, height;
            PixelFormat pixelFormat;

            bool success = ImageUtilities.GetImageParameters(filename, out width, out height, out pixelFormat);
            if (success)
            {
                return pixelFormat;
            }
            else
            {
                return PixelFormat.Undefined;
            }
        }

        /// <summary>
        /// Body of the load thread. WaitAny returns the lowest signalled index, so quit wins when
        /// both handles are signalled. After a wake-up, the inner loop keeps taking requests until
        /// the queue is empty or quit is set, then goes back to waiting.
        /// </summary>
        private void ImageLoadThread()
        {
            bool quit = false;
            while (!quit)
            {
                switch (WaitHandle.WaitAny(new WaitHandle[] { 
                        this.quitWorkerThreads, 
                        this.imageLoadRequestQueue.QueueNotEmpty }))
                {
                    case 0: // quit
                        quit = true;
                        continue;
                    case 1: // load image
                        {
                            ImageLoadRequest imageLoadRequest;
                            while (true)
                            {
                                lock (this.imageLoadRequestQueue)
                                {
                                    // Takes and removes the request under the queue lock, so a
                                    // QueueLoad for the same key after this point adds a fresh
                                    // request instead of being dropped as a duplicate.
                                    imageLoadRequest = this.imageLoadRequestQueue.GetLast();
                                    if (imageLoadRequest != null)
                                    {
                                        this.imageLoadRequestQueue.Remove(imageLoadRequest);
                                        imageLoadRequest.InProgress = true;
                                    }
                                }
                                
                                if (imageLoadRequest != null)
                                {
                                    try
                                    {
                                        // Any level 0 request is loaded as the topmost tile when
                                        // keepTopmost is on, not only tile (0,0,0).
                                        bool topmost = 
                                            this.keepTopmost 
                                            && imageLoadRequest.Level == 0;

                                        // The returned reference is disposed when the using block
                                        // ends, after the handlers return. Handlers run on this
                                        // worker thread and must copy the image if they need it
                                        // later.
                                        using (var imageBitmap = this.LoadImageRecycleCache(
                                            imageLoadRequest.Key,
                                            topmost))
                                        {
                                            this.OnQueuedImageLoaded(
                                                imageBitmap.Resource,
                                                imageLoadRequest.Level,
                                                imageLoadRequest.Column,
                                                imageLoadRequest.Row);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The post-decrement tests the old value. Starting from 3,
                                        // failures with counts 3, 2 and 1 requeue the request,
                                        // giving up to four attempts, and each failure raises the
                                        // error event.
                                        if ((imageLoadRequest.RetryCount--) > 0)
                                        {
                                            lock (this.imageLoadRequestQueue)
                                            {
                                                // A request queued for the same key after this one
                                                // was taken wins, and the failed request is dropped
                                                // rather than duplicated.
                                                if (this.imageLoadRequestQueue.Get(imageLoadRequest.Key) == null)
                                                {
                                                    this.imageLoadRequestQueue.Push(imageLoadRequest);
                                                }
                                            }
                                        }

                                        this.OnQueuedImageError(
                                            ex,
                                            imageLoadRequest.Level,
                                            imageLoadRequest.Column,
                                            imageLoadRequest.Row);
                                    }
                                    finally
                                    {
                                        lock (this.imageLoadRequestQueue)
                                        {
                                            // Recomputed after every request, success or failure,
                                            // so IsBusy turns false only once the queue is empty.
                                            this.IsBusy = this.imageLoadRequestQueue.Count > 0;
                                        }
                                    }
                                }

                                // Polls quit without blocking. An empty queue also ends the inner
                                // loop, handing control back to WaitAny.
                                if ((quit = this.quitWorkerThreads.WaitOne(0))
                                    || imageLoadRequest == null)
                                {
                                    break;
                                }
                            }

                            break;
                        }
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Virtual hooks around ImageUtilities, so a derived class can change how recycled tiles
        /// are blanked and how copies are made.
        /// </summary>
        protected virtual void ClearImage(Bitmap image)
        {
            ImageUtilities.ClearImage(image);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage)
        {
            return ImageUtilities.CopyImage(srcImage);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            return ImageUtilities.CopyImage(srcImage, destImage);
        }

        /// <summary>
        /// Decodes the first frame of the file into a new Bitmap that is not put in the cache;
        /// GetImageCopy uses it. With OnLoad the pixels are read before the stream closes. Only the
        /// listed extensions are accepted, compared in lower case.
        /// </summary>
        private Bitmap LoadImage(string fullPath)
        {
            BitmapSource bitmapSource;

            using (System.IO.Stream inStream = new System.IO.FileStream(fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;
                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        bitmapDecoder = new PngBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }

                // Only the first frame is used, so for multi-page TIFF files the later pages are
                // ignored.
                bitmapSource = bitmapDecoder.Frames[0];
            }

            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            return ImageUtilities.GetBitmap(bitmapSource);
        }

        /// <summary>
        /// Decodes the file and stores the pixels in the cache under fullPath, returning a new
        /// reference that the caller must dispose. The decoder choice and the conversion to Format
        /// are the same as in LoadImage. For the topmost tile, two references are taken: one is
        /// kept as the pin and one is returned.
        /// </summary>
        private Reference<Bitmap> LoadImageRecycleCache(string fullPath, bool keepAsTopmost)
        {
            BitmapSource bitmapSource;

            using (System.IO.Stream inStream = new System.IO.FileStream(fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;
                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        bitmapDecoder = new PngBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(
                            inStream,
                            createOptions,
                            BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }

                bitmapSource = bitmapDecoder.Frames[0];
            }

            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            // A cached bitmap is reused only when it exactly matches the decoded width, height and
            // Format.
            BitmapValidator validator = new BitmapValidator(
                new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight),
                this.Format);
            Bitmap imageToLoadInto;

            lock(this.imageCache)
            {
                imageToLoadInto = this.imageCache.GetFreeItem(
                    validator.IsBitmapSuitable,
                    TimeSpan.Zero);
            }

            if (imageToLoadInto == null)
            {
                imageToLoadInto = this.CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
            }

            // The pixel copy happens outside the cache lock. The bitmap is not in the cache yet,
            // so no other thread can reach it.
            ImageUtilities.CopyToBitmap(bitmapSource, imageToLoadInto);

            lock(this.imageCache)
            {
                // if the image exists under the filename we're trying to move to (for example moving image A to position B when image B exists) let's move it to some random name
                if (this.imageCache.IsCached(fullPath))
                    this.imageCache.Move(fullPath, "Deprecated_" + Guid.NewGuid().ToString());

                // now add the image to the cache
                this.imageCache.Add(fullPath, imageToLoadInto);

                // if the image we're adding is top-most, release the previous top-most image reference
                if (keepAsTopmost)
                {
                    if (this.topmostImageReference != null)
                    {
                        this.topmostImageReference.Dispose();
                        this.topmostImageReference = null;
                    }

                    // create reference to the top-most image again
                    this.topmostImageReference = this.imageCache.Get(fullPath);
                }

                // Reads the entry back through Get so the caller gets its own reference, separate
                // from the pin.
                return this.imageCache.Get(fullPath);
            }
        }

        /// <summary>
        /// Gives an empty tile of TileSize in Format under key, caches it and returns a reference
        /// the caller must dispose. A recycled bitmap is cleared first, so no old pixels show
        /// through.
        /// </summary>
        private Reference<Bitmap> CreateImageRecycleCache(string key)
        {
            var validator = new BitmapValidator(this.TileSize, this.Format);
            Bitmap imageToLoadInto;

            lock(this.imageCache)
            {
                // obtain an unused bitmap
                imageToLoadInto = this.imageCache.GetFreeItem(validator.IsBitmapSuitable);
            }
            if (imageToLoadInto != null) // if bitmap found
            {
                this.ClearImage(imageToLoadInto);
            }
            else // else create new one
            {
                imageToLoadInto = this.CreateTileImage();
            }

            lock(this.imageCache)
            {
                // if the image exists under the filename we're trying to move to (for example moving image A to position B when image B exists) let's move it to some random name
                if (this.imageCache.IsCached(key))
                    this.imageCache.Move(key, "Deprecated_" + Guid.NewGuid().ToString());

                // now add the image to the cache
                this.imageCache.Add(key, imageToLoadInto);

                return this.imageCache.Get(key);
            }
        }

        /// <summary>
        /// Adds a background load request for the tile unless one for the same path is still
        /// waiting. Duplicates are ignored, so a second call before the worker takes the first does
        /// nothing.
        /// </summary>
        public void QueueLoad(int level, int column, int row)
        {
            var key = this.GenerateFilename(level, column, row);

            ImageLoadRequest newImageLoadRequest;
            newImageLoadRequest = new ImageLoadRequest
            {
                Key = key,
                Level = level,
                Column = column,
                Row = row
            };

            ImageLoadRequest imageLoadRequest;
            lock (this.imageLoadRequestQueue)
            {
                imageLoadRequest = this.imageLoadRequestQueue.Get(newImageLoadRequest.Key);
                if (imageLoadRequest == null)
                {
                    this.imageLoadRequestQueue.Push(newImageLoadRequest);
                    // Set inside the queue lock, so it cannot be cleared by the worker between the
                    // Push and this assignment.
                    this.IsBusy = true;
                }
            }
        }

        #endregion Private methods.

        #region Protected methods.

        #region Events.

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call does not cause a null call.
        /// </summary>
        protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
        {
            EventHandler<ImageLoadedEventArgs> handler = this.QueuedImageLoaded;
            if (handler != null)
            {
                ImageLoadedEventArgs args = new ImageLoadedEventArgs
                {
                    Image = image,
                    Level = level,
                    Column = column,
                    Row = row
                };
                handler(this, args);
            }
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        protected void OnQueuedImageError(System.Exception ex, int level, int column, int row)
        {
            EventHandler<ImageLoadErrorArgs> handler = this.QueuedImageError;
            if (handler != null)
            {
                ImageLoadErrorArgs args = new ImageLoadErrorArgs
                {
                    Exception = ex,
                    Level = level,
                    Column = column,
                    Row = row
                };
                handler(this, args);
            }
        }

        #endregion Events.

        #region Image methods.

        /// <summary>
        /// Reports where a tile currently lives. When a topmost pin exists and a tile above level 0
        /// is invalid, Cached is returned only if tile (0,0,0) is also invalid, for example after
        /// InvalidateCache has marked both. Otherwise the check falls through to the disk. In the
        /// else branch, Cached means any entry exists, valid or not.
        /// </summary>
        public virtual ImageCacheState CheckImage(int level, int column, int row)
        {
            var key = this.GenerateFilename(level, column, row);

            // if this is a requested image and the image is masking something (it's topmost image) then perform check for topmost image
            lock (this.imageCache)
            {
                if (level > 0 
                    && this.topmostImageReference != null 
                    && this.imageCache.IsInvalid(key))
                {
                    var topmostKey = GenerateFilename(0, 0, 0);
                    if (this.imageCache.IsInvalid(topmostKey))
                    {
                        return ImageCacheState.Cached;
                    }
                }
                else
                {
                    if (this.imageCache.IsCached(key))
                        return ImageCacheState.Cached;
                }
            }

            // Checked outside the lock, so the file may appear or disappear between this check and
            // a later read.
            if (File.Exists(key))
            {
                return ImageCacheState.FileExists;
            }

            return ImageCacheState.Uncached;
        }

        /// <summary>
        /// Returns a Bitmap that the caller owns and must dispose. A cached tile is copied while
        /// its bitmap is locked. Otherwise the file is decoded without caching, or a blank tile is
        /// made when no file exists. The file read runs while the cache lock is held.
        /// </summary>
        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            Bitmap image;
            string key;
            lock (this.imageCache)
            {
                using (Reference<Bitmap> imageReference = this.imageCache.Get(key = GenerateFilename(level, column, row)))
                {
                    if (imageReference == null)
                    {
                        if (File.Exists(key))
                        {
                            image = this.LoadImage(key);
                        }
                        else
                        {
                            image = CreateTileImage();
                        }
                    }
                    else
                    {
                        lock(imageReference.Resource)
                        {
                            image = this.CopyImage(imageReference.Resource);
                        }
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// Returns a reference the caller must dispose. An invalid entry is queued for reload but
        /// still returned as it is, so the caller sees old pixels until QueuedImageLoaded fires. A
        /// missing entry is loaded synchronously from disk or created blank, and cached either way.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row)
        {
            var key = GenerateFilename(level, column, row);

            Reference<Bitmap> bitmapRef;
            lock (this.imageCache)
            {
                if (this.imageCache.IsInvalid(key))
                {
                    this.QueueLoad(level, column, row);
                }
                bitmapRef = this.imageCache.Get(key);
            }
            
            // The cache lock is released before this point, so two callers asking for the same
            // missing tile can both load it. The rename in LoadImageRecycleCache keeps the second
            // Add from clashing with the first.
            if (bitmapRef == null)
            {
                if (File.Exists(key))
                {
                    bool topmost =
                        this.keepTopmost
                        && level == 0;

                    bitmapRef = this.LoadImageRecycleCache(key, topmost);
                }
                else
                {
                    bitmapRef = this.CreateImageRecycleCache(key);
                }
            }

            return bitmapRef;
        }

        protected virtual Bitmap CreateTileImage()
        {
            return this.CreateImage(this.TileSize);
        }

        /// <summary>
        /// Uses the current Format, so bitmaps made before a Format change keep the old format and
        /// no longer pass BitmapValidator.
        /// </summary>
        public virtual Bitmap CreateImage(Size size)
        {
            var image = new Bitmap(size.Width, size.Height, this.Format);
            return image;
        }

        /// <summary>
        /// Returns sourceImage itself when the formats already match, otherwise a lazy
        /// FormatConvertedBitmap wrapping it.
        /// </summary>
        public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != ImageUtilities.ConvertPixelFormat(this.Format))
            {
                var formatted = new FormatConvertedBitmap();
                formatted.BeginInit();
                formatted.Source = sourceImage;
                formatted.DestinationFormat = ImageUtilities.ConvertPixelFormat(this.Format);
                formatted.EndInit();
                return formatted;
            }
            else
            {
                return sourceImage;
            }
        }

        /// <summary>
        /// Virtual so a derived class can change how decoded files are converted before their
        /// pixels are copied into tile bitmaps.
        /// </summary>
        protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != ImageUtilities.ConvertPixelFormat(this.Format))
            {
                var formatted = new FormatConvertedBitmap();
                formatted.BeginInit();
                formatted.Source = sourceImage;
                formatted.DestinationFormat = ImageUtilities.ConvertPixelFormat(this.Format);
                formatted.EndInit();
                return formatted;
            }
            else
            {
                return sourceImage;
            }
        }

        /// <summary>
        /// The first save while DiskFormat is Undefined stores the image's own format and writes
        /// the image unchanged. Every later save is converted to that format.
        /// </summary>
        protected virtual BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
            if (this.DiskFormat == PixelFormat.Undefined)
            {
                this.DiskFormat = ImageUtilities.ConvertPixelFormat(sourceImage.Format);
            }
            else
            {
                if (sourceImage.Format != ImageUtilities.ConvertPixelFormat(this.DiskFormat))
                {
                    var formatted = new FormatConvertedBitmap();
                    formatted.BeginInit();
                    formatted.Source = sourceImage;
                    formatted.DestinationFormat = ImageUtilities.ConvertPixelFormat(this.DiskFormat);
                    formatted.EndInit();
                    return formatted;
                }
            }
            return sourceImage;
        }

        /// <summary>
        /// Removes this provider's cache entries, then renames the directory with a "_ToDelete"
        /// suffix and deletes it on the thread pool, so the call returns without waiting for the
        /// files to go. Errors from the check or the rename are logged and not rethrown.
        /// </summary>
        public void DeleteAll()
        {
            // lock
            lock(this.imageCache)
            {
                // clear the image cache.
                this.DeleteCache();

                // move directory
                string newDirName = this.fileSystemLocation + "_ToDelete";
                try
                {
                    if (Directory.Exists(this.fileSystemLocation))
                    {
                        Directory.Move(this.fileSystemLocation, newDirName);
                        ThreadPool.QueueUserWorkItem(this.DeleteDirectory, newDirName);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error caught while trying to delete pyramid files.", "InternalError", "PerseusTileImageProvider", ex);
                }
            }
        }

        /// <summary>
        /// Marks this provider's entries invalid without removing them, so GetImage keeps returning
        /// them while it queues reloads. The topmost tile is queued at once when it is kept.
        /// </summary>
        public void InvalidateCache()
        {
            // lock
            lock (this.imageCache)
            {
                foreach (string key in this.imageCache.Keys)
                {
                    if (key.StartsWith(this.fileSystemLocation))
                    {
                        this.imageCache.Invalidate(key);
                    }
                }
                if (this.keepTopmost)
                {
                    this.QueueLoad(0, 0, 0);
                }
            }
        }


        /// <summary>
        /// Drops the topmost pin first, so tile (0,0,0) is not kept alive, then removes every entry
        /// under the root.
        /// </summary>
        public void DeleteCache()
        {
            // lock
            lock(this.imageCache)
            {
                // release the reference to the top-most image
                if (this.topmostImageReference != null)
                {
                    this.topmostImageReference.Dispose();
                    this.topmostImageReference = null;
                }

                // The matching keys are gathered into a list before removal, so the Keys sequence
                // is not changed while it is being enumerated.
                List<string> keys = new List<string>();
                foreach (string key in this.imageCache.Keys)
                {
                    if (key.StartsWith(this.fileSystemLocation))
                    {
                        keys.Add(key);
                    }
                }
                foreach (string key in keys)
                {
                    this.imageCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It tries up to 10 times, sleeping 10 seconds after each
        /// failure, so up to 100 seconds in all, and it gives up silently after the tenth failure.
        /// </summary>
        private void DeleteDirectory(object o)
        {
            string path = (string)o;

            bool done = false;
            for (int i = 0; (i < 10) && !done; i++)
            {
                try
                {
                    Directory.Delete(path, true);
                    done = true;
                }
                catch
                {
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
            }
        }

        /// <summary>
        /// Writes the bitmap to the tile's file, creating missing directories and converting to
        /// DiskFormat. The encoder is picked from the extension, and the TIFF encoder uses the
        /// configured compression. This method does not update the cache.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            string filename = GenerateFilename(level, column, row);

            // Save image to a file.
            // create a directory
            Directory.CreateDirectory(Path.GetDirectoryName(filename));

            // convert tile image to a BitmapSource
            BitmapSource bit = ImageUtilities.GetBitmapSource(image);

            bit = this.ConvertSavedImageToDiskFormat(bit);

            BitmapEncoder encoder = null;
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    encoder = new TiffBitmapEncoder()
                    {
                        Compression = tiffCompression
                    };
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                default:
                    // for any other extension use the Bitmap.Save method
                    image.Save(filename);
                    break;
            }

            if (encoder != null)
            {
                encoder.Frames.Add(BitmapFrame.Create(bit));

                // Tries up to four times with 2-second pauses. Failures 1 to 3 leave counts 3, 2
                // and 1 and sleep, and the fourth failure rethrows the last exception.
                int retryCount = 4;
                bool saved = false;
                while (!saved && retryCount > 0)
                {
                    try
                    {
                        // FileMode.Create truncates an existing file, so a partly written attempt
                        // is overwritten by the next try.
                        using (var stream = new System.IO.FileStream(filename, System.IO.FileMode.Create))
                        {
                            encoder.Save(stream);
                            saved = true;
                        }
                    }
                    catch
                    {
                        if (--retryCount <= 0)
                        {
                            throw;
                        }
                        Thread.Sleep(2000);
                    }
                }
            }

            lock (this.imageCache)
            { 
            }
        }

        /// <summary>
        /// Removes the tile from the cache and from disk under the cache lock. The pin is dropped
        /// for any level 0 tile, since the check looks at the level only.
        /// </summary>
        public void DeleteImage(int level, int column, int row)
        {
            var key = GenerateFilename(level, column, row);

            lock (this.imageCache)
            {
                // delete image which maybe opened or is in cache
                // release the reference to the top-most image
                if (level == 0 && this.topmostImageReference != null)
                {
                    this.topmostImageReference.Dispose();
                    this.topmostImageReference = null;
                }

                this.imageCache.Remove(key);

                // delete file from disk
                if (File.Exists(key))
                    File.Delete(key);
            }
        }

        /// <summary>
        /// Moves a tile's cache entry and file to another position. An entry at the new position is
        /// overwritten, or removed when the old position had none. It returns false only when
        /// File.Move throws; that error is logged. File.Move does not overwrite an existing target
        /// file.
        /// </summary>
        public bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            var oldKey = this.GenerateFilename(oldLevel, oldColumn, oldRow);
            var newKey = this.GenerateFilename(newLevel, newColumn, newRow);
            lock (this.imageCache)
            {
                // rename file in cache, which maybe opened or is in cache
                // if topmost image is renamed to another name (no longer topmost) then release 
                // the reference to the top-most image
                if (oldLevel == 0 && this.topmostImageReference != null)
                {
                    this.topmostImageReference.Dispose();
                    this.topmostImageReference = null;
                }

                // get reference to the old image
                using (var oldRef = this.imageCache.Get(oldKey))
                {
                    if (oldRef != null)
                    {
                        // if there's old image, move it to the new position, overwriting what was there
                        this.imageCache.Move(oldKey, newKey);
                    }
                    else
                    {
                        // if there's no old image, just remove the new one
                        this.imageCache.Remove(newKey);
                    }
                }

                // if the image being moved is going straight to the top-most location, create reference 
                // to it now and not later
                if (this.keepTopmost && newLevel == 0)
                {
                    // Pins the moved tile at once so it cannot be evicted before a reload would
                    // pin it, releasing any earlier pin. The pin is taken even when no entry
                    // exists, in which case it is null.
                    if (this.topmostImageReference != null)
                    {
                        this.topmostImageReference.Dispose();
                    }
                    this.topmostImageReference = this.imageCache.Get(newKey);
                }

                //
                // Move the file.
                //
                if (File.Exists(oldKey))
                {
                    // create directory
                    Directory.CreateDirectory(Path.GetDirectoryName(newKey));

                    try
                    {
                        File.Move(oldKey, newKey);
                    }
                    catch (Exception ex)    // catch any errors and log them, but don't expect them - wouldn't know how to handle the error anyway
                    {
                        Log.WriteException("Error while trying to rename file", "InternalError", "PerseusTileImageProvider", ex);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Invalidates the tile only if it is cached; an uncached tile needs nothing. With
        /// keepTopmost, any changed level 0 tile is queued for reload so the pin is taken again.
        /// </summary>
        public void ImageChanged(int level, int column, int row)
        {
            string imageFilename = GenerateFilename(level, column, row);
            lock (this.imageCache)
            {
                if (this.imageCache.IsCached(imageFilename))
                {
                    this.imageCache.Invalidate(imageFilename);
                    if (this.keepTopmost
                        && level == 0)
                    {
                        this.QueueLoad(level, column, row);
                    }
                }
            }
        }

        #endregion Image methods.

        #endregion Protected methods.

        #region Properties.

        public string FilePathTemplate
        {
            get;
            private set;
        }

        public Size TileSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Changing it does not convert bitmaps already in the cache. Those stop matching
        /// BitmapValidator and are no longer recycled for new loads.
        /// </summary>
        public virtual PixelFormat Format
        {
            get
            {
                return this.format;
            }
            set
            {
                if (this.format != value)
                {
                    this.format = value;
                }
            }
        }

        public virtual PixelFormat DiskFormat
        {
            get
            {
                return this.diskFormat;
            }
            set
            {
                if (this.diskFormat != value)
                {
                    this.diskFormat = value;
                }
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old object to the new one. Both a swap
        /// and any later property change call ApplyNewPreprocessParameters, which by default
        /// invalidates the cache.
        /// </summary>
        public IPreprocessParameters PreprocessParameters
        {
            get
            {
                return this.preprocessParameters;
            }
            set
            {
                if (!object.Equals(this.preprocessParameters, value))
                {
                    if (this.preprocessParameters != null)
                    {
                        this.preprocessParameters.PropertyChanged -= this.PreprocessParameters_PropertyChanged;
                    }
                    this.preprocessParameters = value;
                    if (this.preprocessParameters != null)
                    {
                        this.preprocessParameters.PropertyChanged += this.PreprocessParameters_PropertyChanged;
                    }
                    this.ApplyNewPreprocessParameters();
                }
            }
        }

        void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.ApplyNewPreprocessParameters();
        }

        protected virtual void ApplyNewPreprocessParameters()
        {
            this.InvalidateCache();
        }

        #endregion Properties.

        #region IBusy implementaion.

        /// <summary>
        /// Guarded by its own lock, separate from the queue and cache locks. It is set both by
        /// QueueLoad callers and by the load thread.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (this.isBusyLock)
                {
                    return this.isBusy;
                }
            }

            private set
            {
                lock (this.isBusyLock)
                {
                    if (this.isBusy != value)
                    {
                        this.isBusy = value;
                        // Raised while isBusyLock is held and on whatever thread changed the
                        // value. The handler must not wait on a thread that is trying to set
                        // IsBusy.
                        this.OnIsBusyChanged();
                    }
                }
            }
        }

        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        private void OnIsBusyChanged()
        {
            if (this.IsBusyChanged != null)
            {
                // Reads IsBusy again while the setter still holds isBusyLock. Monitor locks can be
                // re-entered, so this does not deadlock and it reports the value just stored.
                this.IsBusyChanged(this, new EventArgs<bool>(this.IsBusy));
            }
        }

        #endregion IBusy implementation.

        #region IDispose

        /// <summary>
        /// Signals the load thread to stop but does not wait for it; a load already running
        /// finishes and may raise its event after Dispose returns. A shared cache is left to its
        /// owner, with the topmost pin released.
        /// </summary>
        public void Dispose()
        {
            // quitLock is taken only here, so two Dispose calls run one after the other.
            lock (this.quitLock)
            {
                lock (this.imageCache)
                {
                    if (this.topmostImageReference != null)
                    {
                        this.topmostImageReference.Dispose();
                        this.topmostImageReference = null;
                    }
                }
                if (this.privateCache)
                {
                    this.imageCache.Dispose();
                }
                if (this.quitWorkerThreads != null)
                {
                    this.quitWorkerThreads.Set();
                }
            }
        }

        #endregion

        #region Private fields.

        private bool isBusy = false;
        private readonly object isBusyLock = new object();
        private readonly object quitLock = new object();
        
        /// <summary>
        /// A pending load held in imageLoadRequestQueue under its file path.
        /// </summary>
        private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem
        {
            public ImageLoadRequest()
            {
                // Allows three requeues after the first failure, as counted down in
                // ImageLoadThread.
                this.RetryCount = 3;
            }
            /// <summary>
            /// Key by which is item recognized in the imageLoadRequestQueue.
            /// </summary>
            public string Key { get; set; }

            /// <summary>
            /// Set to true when the worker takes the request off the queue.
            /// </summary>
            public bool InProgress { get; set; }

            /// <summary>
            /// Image level.
            /// </summary>
            public int Level { get; set; }

            /// <summary>
            /// Image row.
            /// </summary>
            public int Row { get; set; }

            /// <summary>
            /// Image column.
            /// </summary>
            public int Column { get; set; }

            /// <summary>
            /// Number of times try to load image on error.
            /// </summary>
            public int RetryCount { get; set; }
        }

        IPreprocessParameters preprocessParameters;

        /// <summary>
        /// Writes raw pixels into a single WriteableBitmap that is kept between calls and returns
        /// that same object, so the next call overwrites the pixels of the previous result. The
        /// bitmap is rebuilt when it is absent or CheckAccess shows it belongs to another thread's
        /// dispatcher. A rebuild drops the scaled buffer, which wraps the old bitmap.
        /// </summary>
        private BitmapSource PixelsToBitmapSource(
            int pixelWidth, int pixelHeight, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            if (this.bitmapSourceBuffer == null
                || !this.bitmapSourceBuffer.CheckAccess())
            {
                this.transformedBitmapBuffer = null;
                this.bitmapSourceBuffer = new System.Windows.Media.Imaging.WriteableBitmap(
                    pixelWidth, pixelHeight, 96, 96, pixelFormat, ImageUtilities.ConvertPalette(palette));
            }
            else
            {
                // Once a buffer exists on this thread, every call must use the same size and
                // format; any change throws.
                if (this.bitmapSourceBuffer.PixelWidth != pixelWidth
                    || this.bitmapSourceBuffer.PixelHeight != pixelHeight
                    || this.bitmapSourceBuffer.Format != pixelFormat)
                {
                    throw new ArgumentException("Buffer parameters changed.");
                }
            }

            this.bitmapSourceBuffer.WritePixels(
                new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight),
                buffer,
                bufferSize,
                stride);
            return this.bitmapSourceBuffer;
        }

        private System.Windows.Media.Imaging.WriteableBitmap bitmapSourceBuffer = null;

        /// <summary>
        /// Builds, once per thread, a chain of the pixel buffer, a scale and, if needed, a
        /// conversion to Format. Later calls only refill the pixels, and the change flows through
        /// the same chain objects. The scale is, for example, 256/512 = 0.5 on each axis for a
        /// 512×512 source and a 256×256 target. targetSize is read only when the chain is built.
        /// </summary>
        public BitmapSource PixelsToScaledBitmapSource(
            System.Drawing.Size sourceSize,
            System.Drawing.Size targetSize,
            System.Windows.Media.PixelFormat pixelFormat,
            IntPtr buffer,
            int bufferSize,
            int stride,
            System.Drawing.Imaging.ColorPalette palette)
        {
            var source = this.PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);

            if (this.transformedBitmapBuffer == null
                || !this.transformedBitmapBuffer.CheckAccess())
            {
                // The conversion wraps the old scaled bitmap, so it is dropped and rebuilt
                // together with it.
                this.formatBitmapBuffer = null;
                this.transformedBitmapBuffer = new System.Windows.Media.Imaging.TransformedBitmap();
                this.transformedBitmapBuffer.BeginInit();
                this.transformedBitmapBuffer.Source = source;
                this.transformedBitmapBuffer.Transform = new System.Windows.Media.ScaleTransform(
                    (double)targetSize.Width / (double)source.PixelWidth,
                    (double)targetSize.Height / (double)source.PixelHeight);
                this.transformedBitmapBuffer.EndInit();
            }

            // The conversion is added only when the scaled output's format differs from Format;
            // otherwise the scaled bitmap is returned directly.
            if (this.transformedBitmapBuffer.Format != ImageUtilities.ConvertPixelFormat(this.Format))
            {
                if (this.formatBitmapBuffer == null
                    || !this.formatBitmapBuffer.CheckAccess())
                {
                    this.formatBitmapBuffer = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                    this.formatBitmapBuffer.BeginInit();
                    this.formatBitmapBuffer.Source = this.transformedBitmapBuffer;
                    this.formatBitmapBuffer.DestinationFormat = ImageUtilities.ConvertPixelFormat(this.Format);
                    this.formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);
                    // set AlphaThreshold to 1 because otherwise on some transparent PNG are getting lost
                    formatBitmapBuffer.AlphaThreshold = 1;
                    this.formatBitmapBuffer.EndInit();
                }
                return this.formatBitmapBuffer;
            }
            else
            {
                return this.transformedBitmapBuffer;
            }
        }

        private System.Windows.Media.Imaging.TransformedBitmap transformedBitmapBuffer = null;
        private System.Windows.Media.Imaging.FormatConvertedBitmap formatBitmapBuffer = null;

        /// <summary>
        /// Decides whether a cached bitmap can be reused. It must match exactly in width, height
        /// and pixel format, and the cache passes candidates to IsBitmapSuitable.
        /// </summary>
        private class BitmapValidator
        {
            private Size size;
            private PixelFormat pixelFormat;

            public BitmapValidator(Bitmap fileBitmap)
            {
                this.size = fileBitmap.Size;
                this.pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(Size size, PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            public bool IsBitmapSuitable(System.Drawing.Bitmap bitmap)
            {
                return bitmap.Width == this.size.Width
                    && bitmap.Height == this.size.Height
                    && bitmap.PixelFormat == this.pixelFormat;
            }
        }

        #endregion Private fields.
    }
}
