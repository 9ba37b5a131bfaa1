/*
 * A grayscale tile provider in which palette index 0 is fully transparent. Every bitmap cleared or
 * copied through the overrides gets entry 0 reset to transparent black. The shared 256-entry
 * palette keeps every other entry as opaque gray. Drawn images are turned into Gray8 with each 0
 * byte raised to 1, so drawn content never lands on the transparent entry. Bgra32 input is
 * converted to grayscale first.
 */
using System.Drawing;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Utils;
using Rendario.Common;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System;
using System.Windows.Media;

namespace Rendario.Applications.Common
{
	public class TransparentGrayscaleTileImageProvider : GrayscaleTileImageProvider
	{
		/// <summary>
		/// Shared by all instances; built on first use by CreateGrayscalePalette and reused
		/// afterwards.
		/// </summary>
		private static ColorPalette palette;

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{

		}

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false) : base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

		/// <summary>
		/// image.Palette returns a copy, so the edited copy must be assigned back or the bitmap
		/// keeps its old entry 0.
		/// </summary>
		private void CorrectPalette(Bitmap image)
		{
			var p = image.Palette;
			p.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
			image.Palette = p;
		}

		protected override void ClearImage(Bitmap image)
		{
			ImageUtilities.ClearImage(image);
			CorrectPalette(image);
		}

		/// <summary>
		/// Both copy overloads apply the palette fix to the returned bitmap, whichever bitmap
		/// ImageUtilities hands back.
		/// </summary>
		protected override Bitmap CopyImage(Bitmap srcImage)
		{
			var result = ImageUtilities.CopyImage(srcImage);
			CorrectPalette(result);
			return result;
		}

		protected override Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
		{
			var result = ImageUtilities.CopyImage(srcImage, destImage);
			CorrectPalette(result);
			return result;
		}

		public override ColorPalette CreateGrayscalePalette()
		{
			// Lazy fill without locking; two threads may both build it, but they produce the same
			// entries, and the field is set only once they are filled.
			if (palette == null)
			{
				ColorPalette newPalette;
				// ColorPalette has no public constructor, so a throwaway 1x1 indexed bitmap
				// supplies a 256-entry instance; the getter returns a copy, which stays usable
				// after dispose.
				using (var bitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
				{
					newPalette = bitmap.Palette;
				}

				newPalette.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
				// Entries 1 to 255 are opaque with R=G=B=i, e.g. index 128 becomes
				// (255,128,128,128).
				for (var i = 1 ; i < 256 ; i++)
				{
					newPalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
				}
				palette = newPalette;
			}

			return palette;
		}

		/// <summary>
		/// Bgra32 is converted to grayscale, Gray8 and Indexed8 are copied byte for byte, and any
		/// other format throws.
		/// </summary>
		public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format == PixelFormats.Bgra32)
			{
				return CopyImageToTransparent8bpp(sourceImage);
			}
			if (sourceImage.Format == PixelFormats.Gray8)
			{
				return CopyImageToTransparent(sourceImage);
			}
			if (sourceImage.Format == PixelFormats.Indexed8)
			{
				return CopyImageToTransparent(sourceImage);
			}

			throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format, "sourceImage");
		}

		protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
		{
			return base.ConvertLoadedImageToOwnFormat(sourceImage);
		}

		public virtual BitmapSource CopyImageToTransparent(BitmapSource bitmapSource)
		{
			// Indexed8 bytes are taken as gray values as they are; the source palette is never
			// looked up.
			if ((bitmapSource.Format != PixelFormats.Gray8) &&
				(bitmapSource.Format != PixelFormats.Indexed8))
			{
				throw new ArgumentException("Source bitmap must be Gray8");
			}

			// Both accepted formats have 1 byte per pixel, so a 256-wide tile gives stride 256 and
			// a 65536-byte buffer for 256 rows.
			int stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);
			byte[] buffer = new byte[stride * bitmapSource.PixelHeight];
			bitmapSource.CopyPixels(buffer, stride, 0);

			for (var i = 0; i < stride * bitmapSource.PixelHeight; i++)
			{
				// Needed to avoid pixels with 0 value being regarded as transparent.
				if (buffer[i] == 0)
				{
					buffer[i] = 1;
				}
			}

			var writeableBitmap = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);

			writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), buffer, stride, 0);

			return writeableBitmap;
		}

		public BitmapSource CopyImageToTransparent8bpp(BitmapSource bitmapSource)
		{
			if (bitmapSource.Format != PixelFormats.Bgra32)
			{
				throw new ArgumentException("Source bitmap must be Bgra32");
			}

			// The Gray8 conversion drops alpha and keeps only intensity; the trailing 1 is the
			// alpha threshold argument.
			var grayScale8BitBitMap = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 1);

			int stride = grayScale8BitBitMap.PixelWidth * (grayScale8BitBitMap.Format.BitsPerPixel / 8);
			byte[] buffer = new byte[stride * grayScale8BitBitMap.PixelHeight];
			grayScale8BitBitMap.CopyPixels(buffer, stride, 0);

			for (var i = 0; i < stride * grayScale8BitBitMap.PixelHeight; i++)
			{
				// Needed to avoid pixels of 0 being regarded as transparent.
				if (buffer[i] == 0)
				{
					buffer[i] = 1;
				}
			}

			// The converted bitmap has the source's size, so source dimensions and DPI are used
			// for the output.
			var writeableBitmap = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);

			writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), buffer, stride, 0);

			return writeableBitmap;
		}
	}
}
