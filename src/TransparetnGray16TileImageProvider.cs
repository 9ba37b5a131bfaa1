/*
 * A Gray16 tile provider that reserves sample value 0 as transparent. Drawn images must already
 * match the provider's own Format, mapped to a WPF pixel format; anything else throws. Matching
 * images are read as 16-bit samples, and every 0 is raised to 1 so drawn content never counts as
 * transparent. The samples are then written to a new Gray16 bitmap at the source size and DPI.
 */
using System;
using System.Drawing;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common
{
    public class TransparetnGray16TileImageProvider : Gray16TileImageProvider
    {
        public TransparetnGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
        {
        }

        public TransparetnGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
        {
        }

        public TransparetnGray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
        {
        }

        /// <summary>
        /// The format is checked again inside CopyToTransparent because that method is protected
        /// and can be called directly by subclasses.
        /// </summary>
        public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != ImageUtilities.ConvertPixelFormat(Format))
            {
                throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, "sourceImage");
            }
            return CopyToTransparent(sourceImage);
        }

        protected BitmapSource CopyToTransparent(BitmapSource sourceImage)
        {
            if (sourceImage.Format != ImageUtilities.ConvertPixelFormat(Format))
            {
                throw new ArgumentException("Source bitmap must be " + Format);
            }

            // Stride is in bytes and the buffer holds ushorts, so it is halved. For example, a
            // 256-wide tile with a 512-byte stride gives read_stride 256.
            int stride = ImageUtilities.GetStride(sourceImage.PixelWidth, sourceImage.Format);
            int read_stride = stride / 2;
            ushort[] buffer = new ushort[read_stride * sourceImage.PixelHeight];
            // CopyPixels and WritePixels take the stride in bytes even though the buffer is a
            // ushort array.
            sourceImage.CopyPixels(buffer, stride, 0);

            for (int i = 0 ; i < read_stride * sourceImage.PixelHeight ; i++)
            {
                // Needed to avoid pixels with 0 value being regarded as transparent.
                if (buffer[i] == 0)
                {
                    buffer[i] = 1;
                }
            }

            // The same byte stride is reused for writing, so rows line up with how they were read.
            var writeableBitmap = new WriteableBitmap(sourceImage.PixelWidth, sourceImage.PixelHeight, sourceImage.DpiX, sourceImage.DpiY, PixelFormats.Gray16, null);

            writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, sourceImage.PixelWidth, sourceImage.PixelHeight), buffer, stride, 0);

            return writeableBitmap;
        }
    }
}
