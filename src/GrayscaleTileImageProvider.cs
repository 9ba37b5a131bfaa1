/*
 * Keeps tiles as 8-bit grayscale bitmaps that share one palette in which entry i is gray level i.
 * Images drawn or loaded as Bgra32 are reduced to Gray8 through a WPF format conversion, Gray8 and
 * Indexed8 images pass through, and other formats are rejected. On save, the first saved image
 * fixes the disk format, and later images are then either kept as 8-bit or widened to Bgra32.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using BmpRectangle = System.Drawing.Rectangle;
using BmpSize = System.Drawing.Size;
using BmpPoint = System.Drawing.Point;
using BmpMatrix = System.Drawing.Drawing2D.Matrix;
using Rendario.Applications.Common.Pyramid;
using WpfImages = System.Windows.Media.Imaging;
using DrawImage = System.Drawing.Image;
using System.Xml.Serialization;
using System.Drawing;
using Rendario.Applications.Common.Utils;
using System.Drawing.Drawing2D;

namespace Rendario.Applications.Common
{
	/// <summary>
	/// Tile image provider that represents 8bpp grayscale tiles.
	/// </summary>
	public class GrayscaleTileImageProvider : PerseusTileImageProvider
	{
		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

		public override void SaveImage(Bitmap image, int level, int column, int row)
		{
			base.SaveImage(image, level, column, row);
		}

		public override PixelFormat Format
		{
			get { return PixelFormat.Format8bppIndexed; }
		}

		public override Bitmap CreateImage(Size size)
		{
			// A new indexed bitmap gets the shared gray palette, so each pixel value displays as
			// the gray of the same level.
			return new Bitmap(size.Width, size.Height, Format) { Palette = CreateGrayscalePalette() };
		}

		#region Convert functions

		/// <summary>
		/// Bgra32 input is reduced to Gray8 by CopyImageTo8bpp; Gray8 and Indexed8 are returned as
		/// the same object, and any other format throws ArgumentException.
		/// </summary>
		public override System.Windows.Media.Imaging.BitmapSource ConvertDrawnImageToOwnFormat(WpfImages.BitmapSource sourceImage)
		{
			if (sourceImage.Format == PixelFormats.Bgra32)
			{
				return CopyImageTo8bpp(sourceImage);
			}
			if (sourceImage.Format == PixelFormats.Gray8)
			{
				return sourceImage;
			}
			if (sourceImage.Format == PixelFormats.Indexed8)
			{
				return sourceImage;
			}
			throw new ArgumentException("Unsupported pixel format.", "sourceImage");
		}

		/// <summary>
		/// Images read from disk follow the same format rules as drawn images.
		/// </summary>
		protected override WpfImages.BitmapSource ConvertLoadedImageToOwnFormat(WpfImages.BitmapSource sourceImage)
		{
			if (sourceImage.Format == PixelFormats.Bgra32)
			{
				return CopyImageTo8bpp(sourceImage);
			}
			if (sourceImage.Format == PixelFormats.Gray8)
			{
				return sourceImage;
			}
			if (sourceImage.Format == PixelFormats.Indexed8)
			{
				return sourceImage;
			}
			throw new ArgumentException("Unsupported pixel format.", "sourceImage");
		}

		protected override WpfImages.BitmapSource ConvertSavedImageToDiskFormat(WpfImages.BitmapSource sourceImage)
		{

			// While no disk format is set, the first saved image decides it through
			// ConvertPixelFormat, and every later save is held to that choice.
			if (DiskFormat == PixelFormat.Undefined)
				DiskFormat = sourceImage.Format.ConvertPixelFormat();
			if (DiskFormat == PixelFormat.Format8bppIndexed)
				return sourceImage;
			// A 32bpp ARGB disk format receives a Bgra32 conversion of the image; any other disk
			// format throws.
			if (DiskFormat == PixelFormat.Format32bppArgb)
				return ConvertImageTo32bpp(sourceImage);
			throw new ArgumentException("Unsupported pixel format.", "sourceImage");


		}
		#endregion

		#region Grayscale palette


		/// <summary>
		/// Static, so one palette object is built lazily and shared by every instance and by every
		/// bitmap these methods create.
		/// </summary>
		static ColorPalette palette;

		/// <summary>
		/// ColorPalette has no public constructor, so a palette is taken from a 1x1 indexed bitmap
		/// and its 256 entries are set to opaque gray, i from 0 to 255, before it is shared.
		/// </summary>
		public virtual ColorPalette CreateGrayscalePalette()
		{
			if (palette == null)
			{
				ColorPalette newPalette;
				using (Bitmap dummy = new Bitmap(1, 1, PixelFormat.Format8bppIndexed)) // needed to create ColorPalette
					newPalette = dummy.Palette;

				for (int i = 0; i < 256; i++)
					newPalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
				palette = newPalette;
			}
			return palette;
		}
		#endregion

		#region Copy image functions

		/// <summary>
		/// The result is Gray8, produced by the BitmapSource overload of CopyImageTo8bpp.
		/// </summary>
		public virtual WpfImages.BitmapSource CopyImageToIndexed8(WpfImages.BitmapSource bitmapSource)
		{
			return CopyImageTo8bpp(bitmapSource);
		}

		/// <summary>
		/// Holds the source bitmap's lock for the whole copy, so other code locking the same object
		/// waits, and rejects anything but 32bpp ARGB.
		/// </summary>
		public virtual Bitmap CopyImageTo8bpp(Bitmap srcBitmap)
		{
			lock (srcBitmap)
			{
				if (srcBitmap.PixelFormat != PixelFormat.Format32bppArgb)
					throw new ArgumentException("Source bitmap must be Format32bppArgb");

				Bitmap dstBitmap = new Bitmap(srcBitmap.Width, srcBitmap.Height, PixelFormat.Format8bppIndexed);

				BitmapData srcData = srcBitmap.LockBits(new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height), ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
				BitmapData dstData = dstBitmap.LockBits(new Rectangle(0, 0, dstBitmap.Width, dstBitmap.Height), ImageLockMode.WriteOnly, dstBitmap.PixelFormat);

				unsafe
				{
					byte* srcPtr = (byte*)srcData.Scan0.ToPointer();
					byte* dstPtr = (byte*)dstData.Scan0.ToPointer();

					for (int row = 0; row < srcBitmap.Height; row++)
					{
						for (int col = 0; col < srcBitmap.Width; col++)
						{
							// Source pixels take 4 bytes and destination pixels 1, and each row
							// starts at its own stride, which may include padding; the copied byte
							// is the first of each source pixel, blue in Format32bppArgb memory
							// order, so B=40, G=200, R=10 becomes index 40.
							byte* inPixelPos = srcPtr + (row * srcData.Stride) + (col * sizeof(byte) * 4);
							byte* outPixelPos = dstPtr + (row * dstData.Stride) + (col * sizeof(byte) * 1);
							*outPixelPos = *inPixelPos;
						}
					}
				}

				srcBitmap.UnlockBits(srcData);
				dstBitmap.UnlockBits(dstData);
				// With the gray palette, index 40 then displays as gray level 40.
				dstBitmap.Palette = CreateGrayscalePalette();

				return dstBitmap;
			}
		}

		public virtual WpfImages.BitmapSource CopyImageTo8bpp(WpfImages.BitmapSource bitmapSource)
		{
			// The WPF conversion to Gray8 does the color-to-gray mapping; Gray8 has one byte per
			// pixel, so a 256 by 256 tile has stride 256 and a 65,536-byte buffer.
			FormatConvertedBitmap image = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
			int stride = image.PixelWidth * (image.Format.BitsPerPixel / 8);
			byte[] pixels = new byte[stride * image.PixelHeight];
			image.CopyPixels(pixels, stride, 0);
			// A new WriteableBitmap with the source's size and DPI holds its own copy of the
			// converted pixels.
			WriteableBitmap result = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY,
				PixelFormats.Gray8, null);
			result.WritePixels(new System.Windows.Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);
			return result;
		}

		public virtual WpfImages.BitmapSource ConvertImageTo32bpp(WpfImages.BitmapSource bitmapSource)
		{
			FormatConvertedBitmap image = new FormatConvertedBitmap();

			// Source and DestinationFormat must be set between BeginInit and EndInit; no pixel
			// buffer is copied here, the converted bitmap itself is returned.
			image.BeginInit();
			image.Source = bitmapSource;
			image.DestinationFormat = PixelFormats.Bgra32;
			image.EndInit();
			return image;
		}
		#endregion
	}
}
