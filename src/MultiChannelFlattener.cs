/*
 * Renders several raw channel images into one tiled, LZW-compressed RGB24 TIFF file.
 * CreateMultiChannel stores the images, parameters and path in fields, then runs ImageThread on a
 * dedicated STA thread and blocks until it ends. ImageThread walks the image in 2048-pixel tiles.
 * For each tile it copies every channel's region into a buffer, widens 16-bit data to Bgra32 where
 * needed, colours it with a per-channel correlation shader, blends the results with a mixer
 * shader, and writes the converted pixels as one TIFF tile. Buffers and bitmaps are cached in
 * fields and reused across tiles and calls while their size and format stay the same.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Creates a multi-channel result from a set of source images using a set of parameters.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_channelShaders", Justification = "These fields are reassigned after disposal!")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Heavily dependant on WPF components which are many in number")]
    [SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", Justification = "Parameter name and field names match in terms of string content but are semantically safe.")]
    public class MultiChannelFlattener : IDisposable
    {
        #region Fields

        private bool disposed;         // Flag to indicate whether or not this object is disposed.
        /// <summary>
        /// Reused Bgra32 target for 16-bit sources; it is recreated when the requested size
        /// changes or when it belongs to the thread of an earlier call.
        /// </summary>
        private WriteableBitmap privateWriteableBitmap32b;
        private ImageBuffer privateImageBuffer; // Buffer for taking rawimage into bitmapsource, then copy bitmapsource into writeablebitmap
        private ImageBuffer privateTileImageBuffer; // Buffer for taking rawimage into bitmapsource, then copy bitmapsource into writeablebitmap
        /// <summary>
        /// Output raster for one tile in Rgb24; its length is stored beside it so a change of size
        /// can be detected.
        /// </summary>
        private byte[] privateTileRaster;
        private int privateTileRasterLength = 0;
        /// <summary>
        /// Full size of the output image; tiles at the right and bottom edges are clipped to it.
        /// </summary>
        private Size imageSize;
        /// <summary>
        /// Fixed at 2048 by 2048 in the constructor; the shaders, the mixer and the TIFF tile tags
        /// all use it.
        /// </summary>
        private Size tileImageSize;
        /// <summary>
        /// Set by CreateMultiChannel and read on the worker thread; index i here matches index i in
        /// multiParams.Channels.
        /// </summary>
        private IList<RawImage> channelRawImages;
        /// <summary>
        /// May be null, in which case every channel uses a default colour and a 0 to 1 range.
        /// </summary>
        private MultiChannelPreprocessParameters multiParams;
        /// <summary>
        /// Trimmed on the worker thread; a path that is empty after trimming means no file is
        /// written.
        /// </summary>
        private string resultFullPath;
        /// <summary>
        /// Created anew on each ImageThread run; its Sources list is filled and then cleared once
        /// per tile.
        /// </summary>
        private ChannelMixerShader mixer;
        // Should not exceed four, and should only have as many slots as required.
        private ChannelCorrelationShader[] channelShaders;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiChannelFlattener"/> class.
        /// </summary>
        /// <param name="imageSize">Size of the image.</param>
        public MultiChannelFlattener(Size imageSize)
        {
            this.imageSize = imageSize;
            tileImageSize = new Size(2048, 2048);
        }

        /// <summary>
        /// Creates a new render result by initiating a renderer on a background STA thread.
        /// </summary>
        /// <param name="channelImages">The images to render into one multi-channel output.</param>
        /// <param name="multiParams">Used to parameterize the output results.</param>
        public void CreateMultiChannel(IList<RawImage> channelImages, MultiChannelPreprocessParameters multiParams, string resultFullPath)
        {
            // ImageThread takes no arguments, so these fields carry the inputs to it; a second
            // call overwrites them.
            this.channelRawImages = channelImages;
            this.multiParams = multiParams;
            this.resultFullPath = resultFullPath;
            RunBackgroundStaThread();
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "We know __AppDataAccessor is not Disposed by someone else.")]
        private void RunBackgroundStaThread()
        {
            // A new scheduler per call means each call runs on a fresh STA thread, which WPF
            // bitmaps and shader effects need; leaving the using block ends that thread.
            using (StaDedicatedThreadTaskScheduler staTaskScheduler = new StaDedicatedThreadTaskScheduler())
            {
                var handle = System.Threading.Tasks.Task.Factory.StartNew(this.ImageThread,
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskCreationOptions.LongRunning,
                    staTaskScheduler);
                // Blocks the caller until the whole file is written; an exception thrown in
                // ImageThread comes back from Wait wrapped in an AggregateException.
                handle.Wait();
            }
        }

        /// <summary>
        /// Returns the cached bitmap when width and height match and it belongs to this thread;
        /// otherwise it drops it and allocates a new one.
        /// </summary>
        private WriteableBitmap GetWriteableBitmap32b(int height, int width)
        {
            if (privateWriteableBitmap32b != null)
            {
                // CheckAccess is false for a bitmap made on another thread's dispatcher, which
                // holds for every bitmap left from an earlier call because each call uses a new
                // thread.
                if (!privateWriteableBitmap32b.CheckAccess() ||
                    privateWriteableBitmap32b.PixelHeight != height ||
                    privateWriteableBitmap32b.PixelWidth != width)
                {
                    privateWriteableBitmap32b = null;
                }
            }

            if (privateWriteableBitmap32b == null)
            {
                privateWriteableBitmap32b = new WriteableBitmap(width,
                    height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            }

            return privateWriteableBitmap32b;
        }

        /// <summary>
        /// Same reuse rule as the writable bitmap, except that the pixel format must also match and
        /// a buffer that no longer fits is disposed before it is replaced.
        /// </summary>
        private ImageBuffer GetImageBuffer(int height, int width, System.Windows.Media.PixelFormat pixelFormat)
        {
            if (privateImageBuffer != null)
            {
                if (privateImageBuffer.Height != height ||
                    privateImageBuffer.Width != width ||
                    privateImageBuffer.Format != pixelFormat)
                {
                    privateImageBuffer.Dispose();
                    privateImageBuffer = null;
                }
            }

            if (privateImageBuffer == null)
            {
                privateImageBuffer = new ImageBuffer(height, width, pixelFormat);
            }

            return privateImageBuffer;
        }

        /// <summary>
        /// A second cache with the same rule, holding tile-sized channel data. It is separate from
        /// privateImageBuffer so the 16-bit conversion copies into a different buffer from the one
        /// the tile was read into.
        /// </summary>
        private ImageBuffer GetTileImageBuffer(int height, int width, System.Windows.Media.PixelFormat pixelFormat)
        {
            if (privateTileImageBuffer != null)
            {
                if (privateTileImageBuffer.Height != height ||
                    privateTileImageBuffer.Width != width ||
                    privateTileImageBuffer.Format != pixelFormat)
                {
                    privateTileImageBuffer.Dispose();
                    privateTileImageBuffer = null;
                }
            }

            if (privateTileImageBuffer == null)
            {
                privateTileImageBuffer = new ImageBuffer(height, width, pixelFormat);
            }

            return privateTileImageBuffer;
        }

        /// <summary>
        /// The size is the Rgb24 stride that ImageUtilities.GetStride gives for the width, times
        /// the height. The array is only replaced when that product changes, and its old content is
        /// not cleared.
        /// </summary>
        private byte[] GetTileRaster(int height, int width)
        {
            int stride = ImageUtilities.GetStride(width, System.Windows.Media.PixelFormats.Rgb24);
            int newLength = stride * height;
            if (this.privateTileRaster != null && newLength != this.privateTileRasterLength)
                this.privateTileRaster = null;
            if (this.privateTileRaster == null)
            {
                this.privateTileRasterLength = newLength;
                this.privateTileRaster = new byte[this.privateTileRasterLength];
            }
            return this.privateTileRaster;
        }

        /// <summary>
        /// Shader requires input of format Bgra32, and there was an issue when ImageBuffer not prepared
        /// This method constructs right image input based on input source.
        /// </summary>
        /// <param name="source">The base bitmap source that will be used to determine format.</param>
        private BitmapSource PrepareImageForShader(BitmapSource source)
        {
            // Only 16 bits per pixel is widened; every other format goes to the shader as it is.
            if (source.Format.BitsPerPixel == 16)
            {
                ImageBuffer buffer = GetImageBuffer(source.PixelHeight, source.PixelWidth, source.Format);
                // Int32Rect.Empty makes CopyPixels copy the whole source into the cached buffer.
                source.CopyPixels(System.Windows.Int32Rect.Empty,
                    buffer.Buffer, buffer.Size, buffer.Stride);
                IntPtr ptr = buffer.Buffer;

                // The returned bitmap is the shared cached one, so the next 16-bit call overwrites
                // its pixels. ImageThread runs the shader on it before the next channel is
                // prepared.
                WriteableBitmap preparedImage = GetWriteableBitmap32b(buffer.Height, buffer.Width);
                {
                    int preparedBufferStride = preparedImage.BackBufferStride;
                    int yPixels = source.PixelHeight;
                    int xPixels = source.PixelWidth;
                    // The source stride is converted from bytes to ushort steps; the destination
                    // stride is halved the same way when its row pointer moves.
                    int imageStride = buffer.Stride / sizeof(ushort);
                    preparedImage.Lock();
                    unsafe
                    {
                        // Each Bgra32 pixel is four bytes, written here as two ushorts. The first
                        // takes the 16-bit sample and the second is 65535. On a little-endian
                        // machine the sample lands in the B and G bytes while R and A are both
                        // 255, so every pixel is opaque.
                        ushort* pDestPix = (ushort*)preparedImage.BackBuffer.ToPointer();
                        ushort* pSrcPix = (ushort*)ptr.ToPointer();

                        for (int y = 0; y < yPixels; ++y)
                        {
                            ushort* pSrcRowPix = pSrcPix;
                            ushort* pDestRowPix = pDestPix;

                            for (int x = 0; x < xPixels; ++x)
                            {
                                ushort pixel = *pSrcRowPix;
                                *pDestRowPix++ = pixel;
                                *pDestRowPix = 65535;
                                // Together with the increment in the store above, the destination
                                // advances two ushorts, one whole pixel, per source sample.
                                ++pSrcRowPix;
                                ++pDestRowPix;
                            }
                            pSrcPix += imageStride;
                            pDestPix += (preparedBufferStride / 2);
                        }
                    }
                    // Writing to the back buffer between Lock and Unlock, with the changed area
                    // marked by AddDirtyRect, is the order WriteableBitmap needs for the changes
                    // to appear in the bitmap.
                    preparedImage.AddDirtyRect(new System.Windows.Int32Rect(0, 0, xPixels, yPixels));
                    preparedImage.Unlock();
                }

                return preparedImage;
            }
            else
            {
                // Color
                return source;
            }
        }
        #endregion
        #region Methods
        private void ImageThread()
        {
            // Default colours, used only when a channel has no parameters. The index is masked
            // with 0x3, so a fifth channel would get red again.
            System.Windows.Media.Color[] colors = new System.Windows.Media.Color[4];
            colors[0] = System.Windows.Media.Colors.Red;
            colors[1] = System.Windows.Media.Colors.Green;
            colors[2] = System.Windows.Media.Colors.Blue;
            colors[3] = System.Windows.Media.Colors.Yellow;

            // One shader per channel, capped at the blend limit; for example, 3 images with a
            // limit of 4 give three shaders. Channels past the limit are not rendered.
            int numEffectsNeeded = MultiChannelCorrelator.MaxChannelsPixelShadersCanBlend;
            if (channelRawImages != null &&
                channelRawImages.Count < numEffectsNeeded)
            {
                numEffectsNeeded = channelRawImages.Count;
            }

            // Pre allocate an array for shaders, one per channel.
            this.channelShaders = new ChannelCorrelationShader[numEffectsNeeded];
            {
                for (int i = 0; i < numEffectsNeeded; ++i)
                {
                    // Shaders are sized to a full tile, not to the image, because they only ever
                    // see one tile at a time.
                    this.channelShaders[i] = new ChannelCorrelationShader(this.tileImageSize.Width, this.tileImageSize.Height, 96, 96);
                }
            }
            // Prepare mixer
            this.mixer = new ChannelMixerShader(this.tileImageSize.Width, this.tileImageSize.Height, 96, 96, false);

            // When the trimmed path is empty the whole render is skipped, although the shaders and
            // mixer have already been created.
            this.resultFullPath = resultFullPath.Trim();
            if(this.resultFullPath.Length > 0)
            {
                using (Tiff tiff = Tiff.Open(this.resultFullPath, "w"))
                {
                    // A null handle means the file could not be opened; it is reported as an
                    // IOException, which reaches the caller through Wait.
                    if (tiff == null)
                    {
                        throw new System.IO.IOException("Cannot create " + this.resultFullPath);
                    }
                    System.Windows.Media.PixelFormat outputPixelFormat = System.Windows.Media.PixelFormats.Rgb24;
                    tiff.SetWidth(imageSize.Width);
                    tiff.SetHeight(imageSize.Height);
                    tiff.SetHorizontalResolution(96);
                    tiff.SetVerticalResolution(96);
                    // The tile tags use the same 2048 size as the shaders, so each mixer output
                    // maps onto exactly one TIFF tile.
                    tiff.SetTileWidth(this.tileImageSize.Width);
                    tiff.SetTileHeight(this.tileImageSize.Height);
                    tiff.SetCompression(Compression.LZW);
                    tiff.SetPixelFormat(outputPixelFormat);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                    // One raster serves every tile; it is filled and written before the next tile
                    // overwrites it.
                    byte[] tileRaster = this.GetTileRaster(this.tileImageSize.Height, this.tileImageSize.Width);

                    // Rounding up covers a partial last column and row: a 5000 by 3000 image gives
                    // 3 by 2 tiles.
                    int nxTiles = (int)Math.Ceiling((double)this.imageSize.Width / (double)this.tileImageSize.Width);
                    int nyTiles = (int)Math.Ceiling((double)this.imageSize.Height / (double)this.tileImageSize.Height);
                    BitmapSource[] results = new BitmapSource[numEffectsNeeded];
                    for (int yy = 0; yy < nyTiles; ++yy)
                    {
                        for (int xx = 0; xx < nxTiles; ++xx)
                        {
                            Rectangle sourceRect = new Rectangle(xx * this.tileImageSize.Width, yy * this.tileImageSize.Height, this.tileImageSize.Width, this.tileImageSize.Height);
                            // Edge tiles are clipped to the image. In the 5000 by 3000 case the
                            // third column starts at 4096 and gets width 904, and the second row
                            // starts at 2048 and gets height 952.
                            if (sourceRect.Right > this.imageSize.Width)
                            {
                                sourceRect.Width = this.imageSize.Width - sourceRect.X;
                            }
                            if (sourceRect.Bottom > this.imageSize.Height)
                            {
                                sourceRect.Height = this.imageSize.Height - sourceRect.Y;
                            }

                            for (int i = 0; i < numEffectsNeeded; ++i)
                            {
                                ChannelParameters channelParams = null;
                                if (multiParams != null)
                                    channelParams = multiParams.Channels[i] as ChannelParameters;

                                RawImage currRawImg = this.channelRawImages[i];
                                // The buffer is always a full tile, even for clipped edge tiles.
                                // It is rebuilt whenever a channel's pixel format differs from the
                                // previous channel's, so mixed formats cause a rebuild on each
                                // alternation.
                                ImageBuffer tempImageBuffer = GetTileImageBuffer(this.tileImageSize.Height,
                                    this.tileImageSize.Width,
                                    ImageUtilities.ConvertPixelFormat(currRawImg.Descriptor));
                                ImageUtilities.CopySubImage(currRawImg, sourceRect, tempImageBuffer);

                                BitmapSource bitmapSource = ImageUtilities.GetBitmapSource(tempImageBuffer);
                                BitmapSource shaderSource = this.PrepareImageForShader(bitmapSource);
                                // Only 8-bit and 16-bit channels pass through the correlation
                                // shader. Any other depth goes to the mixer unchanged, with no
                                // colour, range or colour maps applied.
                                if (currRawImg.Descriptor.Bits == 8 ||
                                    currRawImg.Descriptor.Bits == 16)
                                {
                                    ChannelCorrelationShader channelShader = this.channelShaders[i];
                                    channelShader.Source = shaderSource;
                                    if (channelParams != null)
                                    {
                                        channelShader.MainColor = channelParams.Color;
                                        channelShader.PixelMin = channelParams.PixelMin;
                                        channelShader.PixelMax = channelParams.PixelMax;
                                        channelShader.Gamma = channelParams.Gamma;
                                        channelShader.IsInverted = channelParams.IsInverted;
                                        channelShader.ZeroIsTransparent = channelParams.ZeroIsTransparent;
                                        channelShader.IsAdditive = channelParams.IsAdditive;
                                    }
                                    else
                                    {
                                        // Without parameters only colour and range are set; gamma,
                                        // inversion and the other flags keep whatever this shader
                                        // was given last.
                                        channelShader.MainColor = colors[i & 0x3];
                                        channelShader.PixelMin = 0.0;
                                        channelShader.PixelMax = 1.0;
                                    }

                                    // wipe clut list, refill
                                    channelShader.ColorMaps.Clear();
                                    // The shader is reused for every tile, so without the clear
                                    // above the same maps would be appended again on each tile.
                                    for (int clutIdx = 0; channelParams != null && clutIdx < channelParams.ColorMaps.Count; ++clutIdx)
                                    {
                                        channelShader.ColorMaps.Add(channelParams.ColorMaps[clutIdx]);
                                    }

                                    channelShader.Run();
                                    // Each channel's output is kept by index so all channels are
                                    // ready before mixing starts.
                                    results[i] = channelShader.Output;
                                }
                                else
                                {
                                    results[i] = shaderSource;
                                }
                            }
                                      
                            // mix all results together into one output
                            for (int j = 0; j < numEffectsNeeded; ++j)
                            {
                                ChannelParameters channelParams = null;
                                if (multiParams != null)
                                    channelParams = multiParams.Channels[j] as ChannelParameters;

                                // Mixer sources are built fresh for each tile in channel order.
                                // Without parameters a source is visible, non-additive and fully
                                // opaque.
                                ChannelMixerSource mixerSource = new ChannelMixerSource
                                {
                                    BitmapSource = results[j],
                                };
                                if (channelParams != null)
                                {
                                    mixerSource.IsVisible = channelParams.IsVisible;
                                    mixerSource.Additive = channelParams.IsAdditive;
                                    mixerSource.Opacity = channelParams.Opacity;
                                }
                                else
                                {
                                    mixerSource.IsVisible = true;
                                    mixerSource.Additive = false;
                                    mixerSource.Opacity = 1.0;
                                }
                                this.mixer.Sources.Add(mixerSource);
                            }
                            // Let the mixer run then remove all children because they are outer scope variabvals and we dont wish to hold refernece to them...
                            this.mixer.Run();
                            this.mixer.Sources.Clear();
                            // Forces a collection after every tile so the per-tile bitmaps just
                            // released from the mixer can be reclaimed before the next tile is
                            // rendered.
                            GC.Collect();

                            // The mixer's Bgra32 output becomes a GDI+ bitmap and is then packed
                            // into the Rgb24 tile raster, dropping alpha; the bitmap is disposed
                            // straight after.
                            Bitmap bit = ImageUtilities.GetBitmap(this.mixer.Output);

                            ImageUtilities.Convert32BGRATo24RGBRaster(bit, tileRaster);
                            bit.Dispose();
                            // WriteTile takes the pixel position of the tile's top-left corner,
                            // not its tile index; depth and sample are 0 for this single-plane,
                            // contiguous layout.
                            tiff.WriteTile(tileRaster, xx * this.tileImageSize.Width, yy * this.tileImageSize.Height, 0, 0);
                        }
                    }
                }
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and optionally managed resources.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected virtual void Dispose(bool disposing)
        {
            // After the first call, later calls do nothing.
            if (!this.disposed)
            {
                // Only the two cached ImageBuffer objects are released here. When called from the
                // finalizer nothing is released and only the flag is set.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (this.privateImageBuffer != null)
                    {
                        this.privateImageBuffer.Dispose();
                        this.privateImageBuffer = null;
                    }
                    if (this.privateTileImageBuffer != null)
                    {
                        this.privateTileImageBuffer.Dispose();
                        this.privateTileImageBuffer = null;
                    }
                }

                // There are no unmanaged resources to release, but
                // if we add them, they need to be released here.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="MultiChannelFlattener"/> class.
        /// </summary>
        ~MultiChannelFlattener()
        {
            //// Do not re-create Dispose clean-up code here.
            //// Calling Dispose(false) is optimal in terms of
            //// readability and maintainability.
            Dispose(false);
        }
        #endregion
    }
}
