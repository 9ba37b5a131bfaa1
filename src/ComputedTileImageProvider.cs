/*
 * Serves pyramid tiles that are computed from one or more source image files rather than stored on
 * disk. A subclass-supplied ImageRenderer names the files a tile needs and composes them into a
 * tile-sized bitmap. QueueLoad pushes renderers onto a keyed queue, and one background worker per
 * instance drains it. For each renderer the worker takes every input from the file cache, or
 * decodes it from disk, or makes a blank channel image when the file is missing; it then renders
 * into a recycled bitmap, stores it in the compound cache and reports through QueuedImageLoaded or
 * QueuedImageError. GetImage and GetImageCopy answer from the cache or render on the calling
 * thread. Changing PreprocessParameters bumps a version that each renderer snapshots, so results
 * rendered with older parameters are stored as invalid and get re-queued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.ComputedTileImageProviderUtils;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using Rendario.Common;
using Rendario.Common.Cache;
using ImageLoadedEventArgs = Rendario.Applications.Common.Pyramid.ImageLoadedEventArgs;

using MediaPixelFormat = System.Windows.Media.PixelFormat;
using MediaBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using MediaBitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using MediaBitmapFrame = System.Windows.Media.Imaging.BitmapFrame;

namespace Rendario.Applications.Common {
    /// <summary>
    /// Subclasses supply only CreateImageRenderer and may override the virtual hooks; queueing,
    /// caching and loading are shared here. Tiles are read-only: the save, delete, move and change
    /// members and FilePathTemplate throw NotSupportedException.
    /// </summary>
    public abstract class ComputedTileImageProvider : ITileImageProvider, IBusy, IDisposable {
        /// <summary>
        /// This lock is static, so LoadImageRecycleCache decodes one file at a time across every
        /// instance, not just this one. LoadImage does not take it.
        /// </summary>
        private static readonly object dont_load_all_bitmaps_at_same_time = new object();
        /// <summary>
        /// The three caches come from the caller, and each is used as its own lock. When another
        /// lock is also needed, compoundImageCache is taken first and the file cache second, as in
        /// UpdateResultCache. Delete methods filter keys by this provider's location or key prefix,
        /// so these caches may hold entries that belong to other owners.
        /// </summary>
        protected readonly PerseusBitmapCache imageCache8b;
        protected readonly PerseusBitmapCache imageCache32b;
        protected readonly PerseusBitmapCache compoundImageCache;
        /// <summary>
        /// Keyed by ImageRenderer.Key. Every access is made under a lock on the queue itself, and
        /// its QueueNotEmpty handle wakes the worker.
        /// </summary>
        protected Queue<string, ImageRenderer> imageLoadRequestQueue;
        /// <summary>
        /// Set only by Dispose. The worker checks it while waiting and again after each request.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private readonly Thread imageLoadThread;
        /// <summary>
        /// Holds the format of the most recently decoded file. Its default value is
        /// PixelFormat.Undefined, which maps to depth 32, so the 32-bit file cache is used until a
        /// file has been read.
        /// </summary>
        private PixelFormat diskPixelFormat;
        protected bool keepTopmost;
        /// <summary>
        /// While keepTopmost is set, this keeps a reference to the level-0 tile. UpdateResultCache
        /// replaces it, and DeleteCompoundCache and Dispose release it. CheckImage treats a
        /// non-null value as meaning a top-level tile exists.
        /// </summary>
        protected Reference<Bitmap> topmostImageReference;

        /// <summary>
        /// Static counter that only gives each worker thread a numbered name.
        /// </summary>
        private static int threadNameId;

        public event EventHandler DiskPixelFormatChanged;

        private static ColorPalette palette;
        private object isBusyLock = new object();

        /// <summary>
        /// These WPF buffers are reused across PixelsToScaledBitmapSource calls. Each is rebuilt
        /// when it is null or when CheckAccess fails because the caller is on a different thread
        /// from the one that created it.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap bitmapSourceBuffer;
        private System.Windows.Media.Imaging.TransformedBitmap transformedBitmapBuffer;
        private System.Windows.Media.Imaging.FormatConvertedBitmap formatBitmapBuffer;

        /// <summary>
        /// Called anew on every public request. The Key of the returned renderer is what identifies
        /// a tile in the queue and in the compound cache.
        /// </summary>
        protected abstract ImageRenderer CreateImageRenderer(int level, int column, int row);

        protected string FileSystemLocation { get; private set; }
        public Size TileSize { get; private set; }
        /// <summary>
        /// Read only by CheckImage, where it lets a tile whose input files are all cached count as
        /// complete.
        /// </summary>
        public bool PermitShadersOnUIThread { get; set; }

        /// <summary>
        /// The worker starts here, before any subclass constructor body runs. It only waits until
        /// something is queued, so it does not touch subclass state yet.
        /// </summary>
        protected ComputedTileImageProvider(string fileSystemLocation, Size tileSize, PerseusBitmapCache cache8b, PerseusBitmapCache cache32b,
                                            PerseusBitmapCache compoundCache, bool keepTopmost = false) {
            this.keepTopmost = keepTopmost;
            imageCache8b = cache8b;
            imageCache32b = cache32b;
            compoundImageCache = compoundCache;
            FileSystemLocation = fileSystemLocation;
            TileSize = tileSize;
            quitWorkerThreads = new ManualResetEvent(false);
            imageLoadRequestQueue = new Queue<string, ImageRenderer>();
            var threadIndex = threadNameId++;
            imageLoadThread = new Thread(ImageLoadThread) {Name = "ComputedTileImageProvider_Pyramid_ImageLoadThread" + threadIndex, IsBackground = true};
            // The apartment state must be set before Start, because it cannot be changed once the
            // thread is running.
            imageLoadThread.SetApartmentState(ApartmentState.STA);
            imageLoadThread.Start();
        }

        private PerseusBitmapCache ImageCache {
            get {
                // 16-, 24- and 32-bit disk formats share the 32-bit cache; 16-bit images are
                // widened to a 32-bit layout on load.
                switch(DiskPixelFormatDepth) {
                    case 8:
                        return imageCache8b;
                    case 16:
                    case 24:
                        return imageCache32b;
                    case 32:
                        return imageCache32b;
                    default:
                        throw new NotSupportedException(string.Format("DiskPixelFormat {0} is not supported.", DiskPixelFormat));
                }
            }
        }

        /// <summary>
        /// Undefined maps to 32 so that a provider that has not yet decoded a file still selects
        /// the 32-bit cache. Example: Format16bppGrayScale gives 16, which ImageCache also routes
        /// to imageCache32b. Any format not listed throws.
        /// </summary>
        public static int GetPixelDepthFromFormat(PixelFormat pixelFormat) {
            switch(pixelFormat) {
                case PixelFormat.Format32bppArgb:
                    return 32;
                case PixelFormat.Format24bppRgb:
                    return 24;
                case PixelFormat.Format16bppGrayScale:
                    return 16;
                case PixelFormat.Format8bppIndexed:
                    return 8;
                case PixelFormat.Undefined:
                    return 32;
                default:
                    throw new NotSupportedException(string.Format("PixelFormat {0} is not supported!", pixelFormat));
            }
        }

        public int DiskPixelFormatDepth {
            get { return GetPixelDepthFromFormat(DiskPixelFormat); }
        }

        /// <summary>
        /// The event is raised only when the value actually changes. The loaders set this from
        /// whichever thread decodes a file, often the worker, so handlers may run there.
        /// </summary>
        public PixelFormat DiskPixelFormat {
            get { return diskPixelFormat; }
            protected set {
                if (diskPixelFormat != value) {
                    diskPixelFormat = value;
                    OnDiskPixelFormatChanged();
                }
            }
        }

        /// <summary>
        /// Reads the event field once and raises it with no marshalling, so handlers run on the
        /// thread that changed DiskPixelFormat.
        /// </summary>
        private void OnDiskPixelFormatChanged() {
            if (DiskPixelFormatChanged != null) DiskPixelFormatChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Body of the worker thread. It waits for a quit signal or a non-empty queue, then
        /// processes renderers one at a time until GetLast returns null or quit is requested.
        /// ImageUpdateNotifications receives OnQueuedImageLoaded as its callback, and finished
        /// renderers are added to it.
        /// </summary>
        private void ImageLoadThread() {
            var quitWorker = false;
            var imageUpdateNotifications = new ImageUpdateNotifications(OnQueuedImageLoaded, TimeSpan.FromMilliseconds(200));
            while (quitWorker == false) {
                // WaitAny returns the smallest index that is signalled, so when quit and work are
                // both signalled, index 0 (quit) wins.
                switch(WaitHandle.WaitAny(new WaitHandle[] {quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty})) {
                    case 0: //quit
                        quitWorker = true;
                        break;
                    case 1: //do work
                        ImageRenderer renderer;
                        do {
                            // Only the dequeue happens under the queue lock. The renderer stays in
                            // the queue while it is being processed, so a concurrent QueueLoad for
                            // the same key finds it there and does not add a duplicate.
                            lock (imageLoadRequestQueue)
                                renderer = imageLoadRequestQueue.GetLast();
                            if (renderer != null) {
                                Reference<Bitmap>[] references = null;
                                try {
                                    imageUpdateNotifications.BeginRequestTimer();
                                    IList<string> filesRequired;
                                    bool allLoaded;
                                    // Fills references in the same order as filesRequired.
                                    // allLoaded is false if any slot stayed null, and in that case
                                    // nothing is rendered.
                                    LoadFilesForRenderer(renderer, out filesRequired, out references, out allLoaded, imageUpdateNotifications);
                                    if (allLoaded) {
                                        // This bitmap belongs to this method until
                                        // UpdateResultCache adds it to the compound cache. If
                                        // RenderCompoundImage throws, it is disposed here before
                                        // the exception is rethrown.
                                        var compoundBitmap = CreateImageRecycleCompoundCache();
                                        try {
                                            renderer.RenderCompoundImage(references.Select(r => r.Resource).ToList(), compoundBitmap);
                                        } catch {
                                            compoundBitmap.Dispose();
                                            throw;
                                        }
                                        UpdateResultCache(renderer, compoundBitmap, filesRequired);
                                        imageUpdateNotifications.Add(renderer);
                                    }
                                    // Removal happens whether or not all inputs loaded, so a
                                    // request whose inputs could not all be obtained is dropped
                                    // without raising an error.
                                    lock (imageLoadRequestQueue)
                                        imageLoadRequestQueue.Remove(renderer);
                                } catch(Exception ex) {
                                    // Pending notifications are flushed before the error is
                                    // handled.
                                    imageUpdateNotifications.Flush();
                                    // The post-decrement checks the old value. Starting from 3,
                                    // the first three failures leave the renderer queued (the
                                    // count goes 3→2→1→0) and it is retried; the fourth failure
                                    // sees 0 and removes it.
                                    if (renderer.RetryCount-- <= 0) {
                                        lock (imageLoadRequestQueue)
                                            imageLoadRequestQueue.Remove(renderer);
                                    }
                                    // The error is reported only for renderers that report
                                    // StillCurrent. The retry bookkeeping above happens either
                                    // way.
                                    if (renderer.StillCurrent)
                                        OnQueuedImageError(ex, renderer.Level, renderer.Column, renderer.Row);
                                } finally {
                                    // Each slot is a reference to a cached input bitmap and is
                                    // released whether the request succeeded or failed. Slots left
                                    // null are skipped.
                                    if (references != null) {
                                        foreach (var reference in references) {
                                            if (reference != null) reference.Dispose();
                                        }
                                    }
                                    // A full collection and finalizer pass runs after every
                                    // request, success or failure.
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    // IsBusy is recomputed from the queue count under the queue
                                    // lock, so it goes false only once the queue is empty.
                                    lock (imageLoadRequestQueue) IsBusy = imageLoadRequestQueue.Count > 0;
                                }
                            }
                            // Polls the quit event without blocking, so Dispose takes effect after
                            // the current request rather than after the whole queue.
                            quitWorker = quitWorkerThreads.WaitOne(0);
                        } while (renderer != null && quitWorker == false);
                        // Flushes whatever notifications are still pending before the worker waits
                        // again.
                        imageUpdateNotifications.Flush();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Shared by the worker and by GetImage; GetImage passes null for imageUpdateNotifications.
        /// Each returned reference must be disposed by the caller.
        /// </summary>
        private void LoadFilesForRenderer(ImageRenderer renderer, out IList<string> filesRequired, out Reference<Bitmap>[] references, out bool allLoaded,
                                          ImageUpdateNotifications imageUpdateNotifications) {
            // GetFilesRequired also snapshots the preprocess parameters and their version. ToList
            // fixes the file order that the references array and RenderCompoundImage rely on.
            filesRequired = renderer.GetFilesRequired().ToList();
            references = new Reference<Bitmap>[filesRequired.Count];

            allLoaded = true;
            for (var i = 0; i < filesRequired.Count; i++) {
                var file = filesRequired[i];
                // ImageCache is read on every iteration because loading the previous file may have
                // changed DiskPixelFormat, and with it the cache that is selected.
                var imageCache = ImageCache;
                // An entry marked invalid counts as a miss, so that file is read again.
                lock (imageCache)
                    if (imageCache.IsInvalid(file) == false)
                        references[i] = imageCache.Get(file);
                if (references[i] == null) {
                    // Pending notifications are flushed before any disk or allocation work starts.
                    if (imageUpdateNotifications != null) imageUpdateNotifications.Flush();
                    if (File.Exists(file)) {
                        references[i] = LoadImageRecycleCache(file);
                    } else {
                        // When a required file does not exist, a blank image of tile size is
                        // cached under that path so rendering can still go ahead.
                        references[i] = CreateChannelImageRecycleCache(file);
                    }
                }
                if (references[i] == null) allLoaded = false;
            }
        }

        /// <summary>
        /// Stores a rendered tile under renderer.Key. It then marks the tile invalid if any input
        /// became invalid during rendering, or if the preprocess parameters changed after the
        /// renderer took its snapshot. The whole method runs under the compound cache lock.
        /// </summary>
        private void UpdateResultCache(ImageRenderer renderer, Bitmap compoundBitmap, IEnumerable<string> filesRequired) {
            lock (compoundImageCache) {
                // An existing entry is moved aside under a unique Deprecated_ key, which leaves
                // renderer.Key free for Add.
                if (compoundImageCache.IsCached(renderer.Key)) {
                    compoundImageCache.Move(renderer.Key, string.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
                }
                // Setting the appSettings key DrawPyramidTileBorder to true, in any letter case,
                // draws a red rectangle 5 pixels wide into each stored tile.
                var drawLoadedPyramidTileBorders = ConfigurationManager.AppSettings["DrawPyramidTileBorder"];
                if (!string.IsNullOrEmpty(drawLoadedPyramidTileBorders) && drawLoadedPyramidTileBorders.ToLower() == "true")
                    using (var graphics = Graphics.FromImage(compoundBitmap))
                        graphics.DrawRectangle(new Pen(Brushes.Red, 5f), new Rectangle(0, 0, compoundBitmap.Width - 3, compoundBitmap.Height - 3));
                compoundImageCache.Add(renderer.Key, compoundBitmap);
                // The previous level-0 reference is released before a reference to the newly
                // stored level-0 tile is taken.
                if (keepTopmost && renderer.Level == 0) {
                    if (topmostImageReference != null) {
                        topmostImageReference.Dispose();
                        topmostImageReference = null;
                    }
                    topmostImageReference = compoundImageCache.Get(renderer.Key);
                }
                // File caches are checked under their own lock while the compound lock is still
                // held, which keeps the compound-then-file lock order.
                var success = true;
                var imageCache = ImageCache;
                lock (imageCache)
                    foreach (var file in filesRequired) {
                        if (imageCache.IsInvalid(file)) {
                            success = false;
                            break;
                        }
                    }
                // Example: the renderer copied version 4, and the PreprocessParameters setter
                // moved it to 5 while rendering was under way, so this tile is flagged.
                if (renderer.PreProcessParametersUsedByRenderingAreStillCurrent == false) {
                    success = false;
                }
                // The stale result stays in the cache but is marked invalid. GetImage then queues
                // a reload for it, and CheckImage does not report it as cached.
                if (!success)
                    compoundImageCache.Invalidate(renderer.Key);
            }
        }

        protected virtual void ClearImage(Bitmap image) {
            image.ClearImage();
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage) {
            return srcImage.CopyImage();
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage) {
            return srcImage.CopyImage(destImage);
        }

        /// <summary>
        /// Decodes a file outside the cache and without the static load lock, returning a bitmap
        /// that the caller owns. GetImageCopy uses it.
        /// </summary>
        private Bitmap LoadImage(string fullPath) {
            MediaBitmapSource bitmapSource;
            using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                MediaBitmapDecoder decoder = null;
                var createOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                // The decoder is chosen from the file extension, compared in lower case, and other
                // extensions throw. BitmapCacheOption.OnLoad reads the pixels before the stream
                // closes, and only the first frame is used.
                switch(Path.GetExtension(fullPath).ToLower()) {
                    case ".png":
                        decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }
                bitmapSource = decoder.Frames[0];
            }
            // DiskPixelFormat is taken from the decoded format before conversion, so a Gray16 file
            // records Format16bppGrayScale even though it is widened to 32 bits afterwards.
            DiskPixelFormat = bitmapSource.Format.ConvertPixelFormat();
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);
            return bitmapSource.GetBitmap();
        }

        /// <summary>
        /// Decodes a file into a recycled or new bitmap, stores it in the selected file cache under
        /// its full path, and returns a reference that the caller must dispose.
        /// </summary>
        private Reference<Bitmap> LoadImageRecycleCache(string fullPath) {
            //loading bitmaps requires copious amounts of memory, so we are serializing it for performance
            lock (dont_load_all_bitmaps_at_same_time) {
                MediaBitmapSource bitmapSource;
                using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    MediaBitmapDecoder decoder = null;
                    var createOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                    switch(Path.GetExtension(fullPath).ToLower()) {
                        case ".png":
                            decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                            break;
                        case ".tif":
                        case ".tiff":
                            decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                            break;
                        case ".bmp":
                            decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                            break;
                        case ".jpg":
                        case ".jpeg":
                            decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(imageStreamSource, createOptions, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                            break;
                        default:
                            throw new Exception("Unknown image format.");
                    }
                    bitmapSource = decoder.Frames[0];
                }
                DiskPixelFormat = bitmapSource.Format.ConvertPixelFormat();
                // ImageCache is read after DiskPixelFormat has been updated from this file, so the
                // bitmap goes into the cache that matches the file's depth.
                var imageCache = ImageCache;
                bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

                // A recycled bitmap must match the converted width, height and format exactly.
                // Without that, CopyToBitmap would write into a bitmap of the wrong shape.
                var bitmapValidator = new BitmapValidator(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight), bitmapSource.Format.ConvertPixelFormat());
                Bitmap bitmap;
                lock (imageCache)
                    bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
                if (bitmap == null) bitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.Format.ConvertPixelFormat());

                bitmapSource.CopyToBitmap(bitmap);
                Reference<Bitmap> resultBitmap;
                lock (imageCache) {
                    // The old entry is moved aside under a unique key so that Add can reuse the
                    // path as the key.
                    if (imageCache.IsCached(fullPath)) {
                        imageCache.Move(fullPath, string.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
                    }
                    imageCache.Add(fullPath, bitmap);
                    resultBitmap = imageCache.Get(fullPath);
                }
                return resultBitmap;
            }
        }

        /// <summary>
        /// Returns a bitmap of TileSize and Format that the caller owns. It is either a free
        /// compound-cache item that passes the validator, or a new one from the virtual
        /// CreateImage.
        /// </summary>
        private Bitmap CreateImageRecycleCompoundCache() {
            var bitmapValidator = new BitmapValidator(TileSize, Format);
            Bitmap bitmap;
            lock (compoundImageCache)
                bitmap = compoundImageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
            if (bitmap == null) bitmap = CreateImage(TileSize);
            return bitmap;
        }

        /// <summary>
        /// Widens each 16-bit sample into one Bgra32 pixel. The sample fills the first two bytes,
        /// and the last two are set to 0xFFFF. On a little-endian machine this puts the sample's
        /// low byte in blue and its high byte in green, with red and alpha at 255.
        /// </summary>
        private unsafe MediaBitmapSource ConvertImageToFake32RGBA(MediaBitmapSource bitmapSource) {
            var wb = new System.Windows.Media.Imaging.WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY,
                                                                      System.Windows.Media.PixelFormats.Bgra32, null);
            using (var buffer = new ImageBuffer(bitmapSource.PixelHeight, bitmapSource.PixelWidth, bitmapSource.Format)) {
                bitmapSource.CopyPixels(System.Windows.Int32Rect.Empty, buffer.Buffer, buffer.Size, buffer.Stride);
                var width = bitmapSource.PixelWidth;
                var height = bitmapSource.PixelHeight;
                var source = buffer.Buffer;
                // Strides from CopyPixels and WriteableBitmap are in bytes, and both pointers step
                // in ushorts, so each is halved. Example: with width 100 and no row padding, the
                // source row is 200 bytes, or 100 ushorts, and the destination row is 400 bytes,
                // or 200 ushorts.
                int sourceStride = buffer.Stride / 2;
                int destStride = wb.BackBufferStride;

                var dest = (ushort*) wb.BackBuffer.ToPointer();
                var pSource = (ushort*) source.ToPointer();

                for (var y = 0; y < height; y++) {
                    var pSourceLine = pSource;
                    var pDestLine = dest;
                    // The destination moves two ushorts (one 32-bit pixel) for every source
                    // ushort.
                    for (var x = 0; x < width; x++, pDestLine += 2, pSourceLine++) {
                        var pixel = *(pSourceLine);
                        *(pDestLine + 0) = pixel;
                        *(pDestLine + 1) = ushort.MaxValue;
                    }
                    pSource += sourceStride;
                    dest += destStride / 2;
                }
                return wb;
            }
        }

        protected virtual ColorPalette CreateGrayscalePalette() {
            // The palette is built once and shared by every instance through the static field,
            // which is set only once its entries are filled.
            if (palette == null) {
                ColorPalette newPalette;
                using (var fakeBitmap = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                    newPalette = fakeBitmap.Palette;
                // Entry 0 is fully transparent black, so index 0 draws as transparent. Entries 1
                // to 255 are opaque grays whose level equals the index.
                newPalette.Entries[0] = Color.FromArgb(0, 0, 0, 0);
                for (var i = 1; i < 256; i++) {
                    newPalette.Entries[i] = Color.FromArgb(255, i, i, i);
                }
                palette = newPalette;
            }
            return palette;
        }

        /// <summary>
        /// A request whose key is already in the queue is ignored, so repeated calls for a pending
        /// tile queue one renderer. IsBusy is raised only when a renderer is actually pushed.
        /// </summary>
        public void QueueLoad(int level, int column, int row) {
            var imageRenderer = CreateImageRenderer(level, column, row);
            lock (imageLoadRequestQueue) {
                var existingImage = imageLoadRequestQueue.Get(imageRenderer.Key);
                if (existingImage == null) {
                    imageLoadRequestQueue.Push(imageRenderer);
                    IsBusy = true;
                }
            }
        }

        /// <summary>
        /// Returns the pixel format reported by GetImageParameters for the first required file that
        /// succeeds. Undefined is returned when none does, which GetPixelDepthFromFormat treats as
        /// 32 bits.
        /// </summary>
        protected PixelFormat GetImageFormat(int level, int column, int row) {
            var imageRenderer = CreateImageRenderer(level, column, row);
            var filesRequired = imageRenderer.GetFilesRequired();
            foreach (var file in filesRequired) {
                int width, height;
                PixelFormat pixelFormat;
                if (file.GetImageParameters(out width, out height, out pixelFormat))
                    return pixelFormat;
            }
            return PixelFormat.Undefined;
        }

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        /// <summary>
        /// Raised with no marshalling; the worker passes this method as the callback to
        /// ImageUpdateNotifications.
        /// </summary>
        protected void OnQueuedImageLoaded(Image image, int level, int column, int row) {
            if (QueuedImageLoaded != null) {
                var args = new ImageLoadedEventArgs {Image = image, Level = level, Column = column, Row = row};
                QueuedImageLoaded(this, args);
            }
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        /// <summary>
        /// Raised by the worker only for renderers that report StillCurrent.
        /// </summary>
        protected void OnQueuedImageError(Exception ex, int level, int column, int row) {
            if (QueuedImageError != null) {
                var args = new ImageLoadErrorArgs {Exception = ex, Level = level, Column = column, Row = row};
                QueuedImageError(this, args);
            }
        }

        /// <summary>
        /// Answers without loading anything. It reports CachedComplete for a valid compound tile,
        /// and the branch below tests the level-0 key when a top-level tile is held. Otherwise it
        /// looks at the input files: FilesExist when at least one is on disk, and NotAvailable when
        /// none is.
        /// </summary>
        public virtual ImageCacheState CheckImage(int level, int column, int row) {
            var renderer = CreateImageRenderer(level, column, row);
            lock (compoundImageCache) {
                if (level > 0 && topmostImageReference != null && compoundImageCache.IsInvalid(renderer.Key)) {
                    //there is a top level layer and the tile isn't available
                    var topmostRenderer = CreateImageRenderer(0, 0, 0);
                    if (compoundImageCache.IsInvalid(topmostRenderer.Key))
                        return ImageCacheState.CachedComplete;
                } else if (compoundImageCache.IsCached(renderer.Key))
                    return ImageCacheState.CachedComplete;
            }

            // Only when every required file is already cached does PermitShadersOnUIThread report
            // the tile as complete.
            var allFilesCached = true;
            // A file counts here only if it exists on disk. Blank channel images cached for
            // missing files do not make this true.
            var existFiles = false;
            foreach (var file in renderer.GetFilesRequired()) {
                var imageCache = ImageCache;
                lock (imageCache)
                    if (imageCache.IsCached(file) == false)
                        allFilesCached = false;
                if (File.Exists(file))
                    existFiles = true;
            }
            if (PermitShadersOnUIThread && allFilesCached) 
                return ImageCacheState.CachedComplete;
            if (existFiles)
                return ImageCacheState.FilesExist;
            return ImageCacheState.NotAvailable;
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. It copies the cached compound tile if
        /// there is one; otherwise it renders from copies of the inputs on the calling thread
        /// without changing any cache.
        /// </summary>
        public virtual Bitmap GetImageCopy(int level, int column, int row) {
            var imageRenderer = CreateImageRenderer(level, column, row);
            lock (compoundImageCache) {
                using (var r = compoundImageCache.Get(imageRenderer.Key)) {
                    if (r != null) {
                        // The cached bitmap is locked while it is copied, so the copy does not
                        // overlap other code that locks the same bitmap.
                        lock (r.Resource) return CopyImage(r.Resource);
                    }
                }
            }

            var tempBitmaps = new List<Bitmap>();
            foreach (var file in imageRenderer.GetFilesRequired()) {
                Bitmap bitmap = null;
                var imageCache = ImageCache;
                lock (imageCache) {
                    using (var r = imageCache.Get(file)) {
                        if (r != null) {
                            lock (r.Resource) bitmap = CopyImage(r.Resource);
                        }
                    }
                }
                if (bitmap == null) {
                    if (File.Exists(file)) {
                        // LoadImage also updates DiskPixelFormat, which can change the cache that
                        // ImageCache selects for the following files.
                        bitmap = LoadImage(file);
                    } else {
                        bitmap = CreateChannelImage(TileSize);
                    }
                }
                tempBitmaps.Add(bitmap);
            }

            // This path always returns a fresh 32bpp bitmap that the caller owns. It does not
            // touch the compound cache, and the input copies are disposed once rendered.
            var resultBitmap = new Bitmap(TileSize.Width, TileSize.Height, PixelFormat.Format32bppArgb);
            try {
                imageRenderer.RenderCompoundImage(tempBitmaps, resultBitmap);
            } finally {
                foreach (var bitmap in tempBitmaps) bitmap.Dispose();
            }
            return resultBitmap;
        }

        /// <summary>
        /// Returns a reference that the caller must dispose. A reload is queued when the cached
        /// tile is invalid; if the cache has no result at all, the tile is rendered synchronously
        /// on the calling thread and then stored.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row) {
            var imageRenderer = CreateImageRenderer(level, column, row);
            lock (compoundImageCache) {
                // QueueLoad takes the queue lock while the compound lock is held, which never
                // happens the other way round in this class.
                if (compoundImageCache.IsInvalid(imageRenderer.Key))
                    QueueLoad(level, column, row);
                var result = compoundImageCache.Get(imageRenderer.Key);
                if (result != null)
                    return result;
            }
            Reference<Bitmap>[] references = null;
            try {
                IList<string> filesRequired;
                bool allLoaded;
                // Null notifications, because this path has no batched events to flush.
                LoadFilesForRenderer(imageRenderer, out filesRequired, out references, out allLoaded, null);
                var compoundBitmap = CreateImageRecycleCompoundCache();

                try {
                    imageRenderer.RenderCompoundImage(references.Select(r => r.Resource).ToList(), compoundBitmap);
                } catch {
                    compoundBitmap.Dispose();
                    throw;
                }
                // Monitor locks are reentrant, so UpdateResultCache can take the compound lock
                // again inside this block. Get runs under the same lock, so it returns the entry
                // just stored.
                lock (compoundImageCache) {
                    UpdateResultCache(imageRenderer, compoundBitmap, filesRequired);
                    return compoundImageCache.Get(imageRenderer.Key);
                }
            } finally {
                if (references != null)
                    foreach (var reference in references) {
                        if (reference != null) reference.Dispose();
                    }
            }
        }

        /// <summary>
        /// Blank input for a missing file. With an 8-bit disk format it is Format8bppIndexed with
        /// the shared grayscale palette; otherwise it is Format32bppArgb.
        /// </summary>
        private Bitmap CreateChannelImage(Size size) {
            Bitmap bitmap;
            if (DiskPixelFormat == PixelFormat.Format8bppIndexed) {
                bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format8bppIndexed);
                bitmap.Palette = CreateGrayscalePalette();
            } else {
                bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            }
            return bitmap;
        }

        /// <summary>
        /// Cached counterpart of CreateChannelImage. It recycles a free bitmap of TileSize and the
        /// matching format when there is one, and stores the result under the missing file's path.
        /// </summary>
        private Reference<Bitmap> CreateChannelImageRecycleCache(string fullPath) {
            PixelFormat format;
            if (DiskPixelFormat == PixelFormat.Format8bppIndexed) {
                format = PixelFormat.Format8bppIndexed;
            } else {
                format = PixelFormat.Format32bppArgb;
            }

            var bitmapValidator = new BitmapValidator(TileSize, format);
            var imageCache = ImageCache;
            Bitmap bitmap;
            lock (imageCache)
                bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable);
            if (bitmap != null) {
                // A recycled bitmap still holds its old pixels, so it is cleared before it stands
                // in for a missing file.
                ClearImage(bitmap);
            } else {
                bitmap = CreateChannelImage(TileSize);
            }
            Reference<Bitmap> resultBitmap;
            lock (imageCache) {
                if (imageCache.IsCached(fullPath)) {
                    imageCache.Move(fullPath, string.Format("Deprecated_{0}", Guid.NewGuid().ToString()));
                }
                imageCache.Add(fullPath, bitmap);
                resultBitmap = imageCache.Get(fullPath);
            }
            return resultBitmap;
        }

        /// <summary>
        /// Used for compound bitmaps when no free one can be recycled. Overrides should keep the
        /// Format of the result, because recycled bitmaps are validated against Format.
        /// </summary>
        public virtual Bitmap CreateImage(Size size) {
            var img = new Bitmap(size.Width, size.Height, Format);
            return img;
        }

        public virtual MediaBitmapSource ConvertDrawnImageToOwnFormat(MediaBitmapSource sourceImage) {
            throw new NotSupportedException("ComputedTileImageProvider cannot draw images to pyramid.");
        }

        /// <summary>
        /// Any 16-bit source is widened by ConvertImageToFake32RGBA, and Gray8 is passed to
        /// ConvertToGrayscale. All other formats are returned unchanged.
        /// </summary>
        protected virtual MediaBitmapSource ConvertLoadedImageToOwnFormat(MediaBitmapSource sourceImage) {
            if (sourceImage.Format.BitsPerPixel == 16) return ConvertImageToFake32RGBA(sourceImage);
            if (sourceImage.Format == System.Windows.Media.PixelFormats.Gray8) return sourceImage.ConvertToGrayscale();
            return sourceImage;
        }

        public void DeleteAll() {
            DeleteCache();
        }

        /// <summary>
        /// Removes entries, rather than invalidating them, from the compound cache and from both
        /// file caches. File-cache keys are full paths, so the FileSystemLocation prefix selects
        /// the files under this provider's location.
        /// </summary>
        public void DeleteCache() {
            DeleteCompoundCache();
            lock (imageCache8b) {
                var keysToRemove = new List<string>();
                foreach (var key in imageCache8b.Keys) {
                    if (key.StartsWith(FileSystemLocation))
                        keysToRemove.Add(key);
                }
                foreach (var key in keysToRemove) {
                    imageCache8b.Remove(key);
                }
            }
            lock (imageCache32b) {
                var keysToRemove = new List<string>();
                foreach (var key in imageCache32b.Keys) {
                    if (key.StartsWith(FileSystemLocation))
                        keysToRemove.Add(key);
                }
                foreach (var key in keysToRemove) {
                    imageCache32b.Remove(key);
                }
            }
        }

        /// <summary>
        /// Releases the topmost reference first, then removes every compound key that starts with
        /// this provider's key prefix.
        /// </summary>
        private void DeleteCompoundCache() {
            lock (compoundImageCache) {
                if (topmostImageReference != null) {
                    topmostImageReference.Dispose();
                    topmostImageReference = null;
                }
                var prefix = ImageRenderer.KeyPrefixFor(this);
                var keysToRemove = new List<string>();
                foreach (var key in compoundImageCache.Keys) {
                    if (key.StartsWith(prefix))
                        keysToRemove.Add(key);
                }
                foreach (var key in keysToRemove) {
                    compoundImageCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Marks this provider's tiles invalid but keeps them, so GetImage queues reloads. When
        /// keepTopmost is set, the level-0 tile is queued at once.
        /// </summary>
        private void InvalidateCompoundCache() {
            lock (compoundImageCache) {
                var prefix = ImageRenderer.KeyPrefixFor(this);
                foreach (var key in compoundImageCache.Keys) {
                    if (key.StartsWith(prefix)) {
                        compoundImageCache.Invalidate(key);
                    }
                }
                if (keepTopmost)
                    QueueLoad(0, 0, 0);
            }
        }

        /// <summary>
        /// Computed tiles cannot be written, so this and the members below throw
        /// NotSupportedException.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row) {
            throw new NotSupportedException("ComputedTileImageProvider cannot save anything on disk.");
        }

        public void DeleteImage(int level, int column, int row) {
            throw new NotSupportedException("ComputedTileImageProvider cannot delete anything from disk.");
        }

        public virtual bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow) {
            throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk and cannot move any images");
        }

        public virtual void ImageChanged(int level, int column, int row) {
            throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk and should not have any images changed after they're created");
        }

        public string FilePathTemplate {
            get { throw new NotSupportedException("ComputedTileImageProvider does not store any files on disk"); }
        }

        /// <summary>
        /// Pixel format of compound tiles. It is used to create and validate recycled bitmaps and
        /// as the target format in PixelsToScaledBitmapSource.
        /// </summary>
        public virtual PixelFormat Format {
            get { return PixelFormat.Format32bppArgb; }
        }

        private IPreprocessParameters preprocessParameters;
        /// <summary>
        /// Bumped on every parameter swap under the compound cache lock; renderers copy it in
        /// GetFilesRequired and compare it later.
        /// </summary>
        protected int preprocessParametersVersion;

        public IPreprocessParameters PreprocessParameters {
            get { return preprocessParameters; }
            // Equals is the static object.Equals, so null on either side is handled. The handler
            // moves from the old object to the new one, and the cache is invalidated after the
            // swap.
            set {
                if (Equals(preprocessParameters, value) == false) {
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
                    // The swap and the version bump happen under the same lock that ImageRenderer
                    // uses to snapshot them, so a renderer never sees a parameter object with the
                    // wrong version.
                    lock (compoundImageCache) {
                        preprocessParameters = value;
                        preprocessParametersVersion++;
                    }
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged += PreprocessParameters_PropertyChanged;
                    ApplyNewPreprocessParameters();
                }
            }
        }

        /// <summary>
        /// A property change inside the current parameter object invalidates tiles just as
        /// replacing the object does, but it does not bump the version.
        /// </summary>
        private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            ApplyNewPreprocessParameters();
        }

        /// <summary>
        /// Overrides that skip the base call also skip compound-cache invalidation.
        /// </summary>
        protected virtual void ApplyNewPreprocessParameters() {
            InvalidateCompoundCache();
        }

        private bool isBusy;

        /// <summary>
        /// QueueLoad sets this to true when it pushes a renderer, and the worker sets it after each
        /// request from the queue count.
        /// </summary>
        public bool IsBusy {
            get {
                lock (isBusyLock)
                    return isBusy;
            }
            private set {
                lock (isBusyLock) {
                    if (isBusy != value) {
                        isBusy = value;
                        // Raised while isBusyLock is held. The handler's read of IsBusy re-enters
                        // the same lock, which Monitor allows on the same thread.
                        OnIsBusyChanged();
                    }
                }
            }
        }

        public event EventHandler<EventArgs<bool>> IsBusyChanged;

        private void OnIsBusyChanged() {
            var handler = IsBusyChanged;
            if (handler != null) handler(this, new EventArgs<bool>(IsBusy));
        }

        /// <summary>
        /// Signals the worker to quit without waiting for it; the worker exits after its current
        /// request. The caches are not disposed, since they belong to the caller.
        /// </summary>
        public void Dispose() {
            if (preprocessParameters != null)
                preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
            if (topmostImageReference != null) {
                topmostImageReference.Dispose();
                topmostImageReference = null;
            }
            if (quitWorkerThreads != null) quitWorkerThreads.Set();
        }

        /// <summary>
        /// Writes raw pixels into a WriteableBitmap that is reused on the same thread. The palette
        /// is used only when the bitmap is created.
        /// </summary>
        private MediaBitmapSource PixelsToBitmapSource(int pixelWidth, int pixelHeight, MediaPixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride,
                                                       ColorPalette palette) {
            // A new WriteableBitmap also clears transformedBitmapBuffer, which in turn forces
            // PixelsToScaledBitmapSource to rebuild the transform and the format stage.
            if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess()) {
                transformedBitmapBuffer = null;
                bitmapSourceBuffer = new System.Windows.Media.Imaging.WriteableBitmap(pixelWidth, pixelHeight, 96, 96, pixelFormat, ImageUtilities.ConvertPalette(palette));
            } else if (bitmapSourceBuffer.PixelWidth != pixelWidth || bitmapSourceBuffer.PixelHeight != pixelHeight || bitmapSourceBuffer.Format != pixelFormat) {
                // On the creating thread, the width, height and format must stay the same as the
                // first call; otherwise this throws.
                throw new ArgumentException("Buffer parameters changed.");
            }
            bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);
            return bitmapSourceBuffer;
        }

        /// <summary>
        /// Builds a scaling chain once per buffer set: WriteableBitmap, then TransformedBitmap,
        /// then, when needed, FormatConvertedBitmap. Later calls reuse it, so a different
        /// targetSize has no effect until the chain is rebuilt.
        /// </summary>
        public MediaBitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, MediaPixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride,
                                                            ColorPalette palette) {
            var source = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);
            if (transformedBitmapBuffer == null || !transformedBitmapBuffer.CheckAccess()) {
                formatBitmapBuffer = null;
                transformedBitmapBuffer = new System.Windows.Media.Imaging.TransformedBitmap();
                transformedBitmapBuffer.BeginInit();
                transformedBitmapBuffer.Source = source;
                // Scale factors are target size divided by source size. Example: a 512x512 source
                // with a 256x256 target gives 0.5 on both axes.
                transformedBitmapBuffer.Transform = new System.Windows.Media.ScaleTransform((double) targetSize.Width / source.PixelWidth,
                                                                                            (double) targetSize.Height / source.PixelHeight);
                transformedBitmapBuffer.EndInit();
            }
            // The format stage is added only when the scaled output differs from Format. With the
            // default Format32bppArgb the target is Bgra32, so an Indexed8 source gets converted.
            if (transformedBitmapBuffer.Format != ConvertPixelFormat(Format)) {
                if (formatBitmapBuffer == null || !formatBitmapBuffer.CheckAccess()) {
                    formatBitmapBuffer = new System.Windows.Media.Imaging.FormatConvertedBitmap();
                    formatBitmapBuffer.BeginInit();
                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = ConvertPixelFormat(Format);
                    formatBitmapBuffer.DestinationPalette = ImageUtilities.ConvertPalette(palette);
                    formatBitmapBuffer.EndInit();
                }
                return formatBitmapBuffer;
            }
            return transformedBitmapBuffer;
        }

        /// <summary>
        /// Both Indexed and Format8bppIndexed map to Indexed8. Any other format throws
        /// ArgumentException.
        /// </summary>
        public static MediaPixelFormat ConvertPixelFormat(PixelFormat drawingPixelFormat) {
            switch(drawingPixelFormat) {
                case PixelFormat.Format32bppArgb:
                    return System.Windows.Media.PixelFormats.Bgra32;
                case PixelFormat.Format24bppRgb:
                    return System.Windows.Media.PixelFormats.Bgr24;
                case PixelFormat.Indexed:
                    return System.Windows.Media.PixelFormats.Indexed8;
                case PixelFormat.Format8bppIndexed:
                    return System.Windows.Media.PixelFormats.Indexed8;
                case PixelFormat.Format16bppGrayScale:
                    return System.Windows.Media.PixelFormats.Gray16;
                default:
                    throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat, "drawingPixelFormat");
            }
        }

        /// <summary>
        /// This direction is lossy: Bgra32 and Pbgra32 both become Format32bppArgb, and Gray8 and
        /// Indexed8 both become Format8bppIndexed.
        /// </summary>
        public static PixelFormat ConvertPixelFormat(MediaPixelFormat pixelFormat) {
            if (pixelFormat == System.Windows.Media.PixelFormats.Bgra32) return PixelFormat.Format32bppArgb;
            if (pixelFormat == System.Windows.Media.PixelFormats.Pbgra32) return PixelFormat.Format32bppArgb;
            if (pixelFormat == System.Windows.Media.PixelFormats.Bgr24) return PixelFormat.Format24bppRgb;
            if (pixelFormat == System.Windows.Media.PixelFormats.Indexed8) return PixelFormat.Format8bppIndexed;
            // Gray8 has no direct System.Drawing equivalent, so it is recorded as 8-bit indexed,
            // which routes such files to the 8-bit cache.
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray8) return PixelFormat.Format8bppIndexed;
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray16) return PixelFormat.Format16bppGrayScale;
            throw new ArgumentException("Unsupported pixel format: " + pixelFormat, "drawingPixelFormat");
        }

        /// <summary>
        /// Its IsBitmapSuitable is the predicate handed to GetFreeItem: a cached bitmap can be
        /// reused only if its width, height and pixel format all match exactly.
        /// </summary>
        private class BitmapValidator {
            private Size size;
            private PixelFormat pixelFormat;

            public BitmapValidator(Bitmap fileBitmap) {
                size = fileBitmap.Size;
                pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(Size size, PixelFormat pixelFormat) {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            public bool IsBitmapSuitable(Bitmap bitmap) {
                return bitmap.Width == size.Width &&
                       bitmap.Height == size.Height &&
                       bitmap.PixelFormat == pixelFormat;
            }
        }

        /// <summary>
        /// A single tile request, also used as the queue item. Subclasses list the input files and
        /// compose them; this base class provides the key, the coordinates, the retry budget and
        /// the snapshot of preprocess parameters.
        /// </summary>
        protected abstract class ImageRenderer : Queue<string, ImageRenderer>.IQueueItem, ITileRenderRequest {
            private int preProcessedParametersVersionCopied;
            public abstract bool StillCurrent { get; }

            protected ImageRenderer(ComputedTileImageProvider owner, int level, int column, int row, string keySuffix) {
                Key = KeyFor(owner, level, column, row, keySuffix);
                Owner = owner;
                Level = level;
                Column = column;
                Row = row;
                // The worker decrements this after each failure and drops the request once it is
                // already 0, which allows four attempts in total.
                RetryCount = 3;
            }

            protected abstract IEnumerable<string> GetFilesRequiredInternal();
            public string Key { get; private set; }
            public ComputedTileImageProvider Owner { get; private set; }

            /// <summary>
            /// Keys begin with "ComputedTile from" and the owner's FileSystemLocation, so
            /// KeyPrefixFor(owner) matches every tile key of that owner. The suffix lets subclasses
            /// tell apart renderings of the same coordinates.
            /// </summary>
            protected static string KeyFor(ComputedTileImageProvider owner, int level, int column, int row, string suffix) {
                return string.Format("ComputedTile from {0},level={1},row={2},column={3},{4}", owner.FileSystemLocation, level, column, row, suffix);
            }

            public static string KeyPrefixFor(ComputedTileImageProvider owner, int level, int column, int row) {
                return KeyFor(owner, level, column, row, "");
            }

            public static string KeyPrefixFor(ComputedTileImageProvider owner) {
                return string.Format("ComputedTile from {0}", owner.FileSystemLocation);
            }

            public int Level { get; private set; }
            public int Column { get; private set; }
            public int Row { get; private set; }

            public int RetryCount { get; set; }

            /// <summary>
            /// Copies the owner's current parameters and version under the compound cache lock
            /// before listing the files. Both callers in this file call it before rendering, so
            /// PreProcessParametersCopied is set when RenderCompoundImage runs.
            /// </summary>
            public IEnumerable<string> GetFilesRequired() {
                lock (Owner.compoundImageCache) {
                    PreProcessParametersCopied = Owner.preprocessParameters;
                    preProcessedParametersVersionCopied = Owner.preprocessParametersVersion;
                }
                return GetFilesRequiredInternal();
            }

            /// <summary>
            /// False once the owner's version has moved past the copy taken in GetFilesRequired;
            /// UpdateResultCache uses this to invalidate the result.
            /// </summary>
            public bool PreProcessParametersUsedByRenderingAreStillCurrent {
                get {
                    lock (Owner.compoundImageCache) {
                        return preProcessedParametersVersionCopied == Owner.preprocessParametersVersion;
                    }
                }
            }

            protected IPreprocessParameters PreProcessParametersCopied { get; private set; }

            /// <summary>
            /// inputImages arrive in the order given by GetFilesRequired. output is a pre-sized
            /// TileSize bitmap: of Format when called by the worker or GetImage, and
            /// Format32bppArgb when called by GetImageCopy.
            /// </summary>
            public abstract void RenderCompoundImage(IEnumerable<Bitmap> inputImages, Bitmap output);
            public abstract ImageRenderer CloneRequestWhenMovedToNewLocation(int level, int column, int row);
        }
    }
}
