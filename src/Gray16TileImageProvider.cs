using System;
using System.Drawing.Imaging;
using System.IO;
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
	/// Tile image provider that represents 16bpp grayscale tiles.
	/// </summary>
	public class Gray16TileImageProvider : PerseusTileImageProvider
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="fileSystemLocation">Root folder location in the file system.</param>
		/// <param name="tileSize">Tile size.</param>
		/// <param name="filePathTemplate">File naming template.</param>
		/// <param name="keepTopmost">Flag, that determines when we should keep tiles in memory.</param>
		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{ }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="fileSystemLocation">Root folder location in the file system.</param>
		/// <param name="tileSize">Tile size.</param>
		/// <param name="filePathTemplate">File naming template.</param>
		/// <param name="cacheSize">Memory cache size.</param>
		/// <param name="keepTopmost">Flag, that determines when we should keep tiles in memory.</param>
		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="fileSystemLocation">Root folder location in the file system.</param>
		/// <param name="tileSize">Tile size.</param>
		/// <param name="filePathTemplate">File naming template.</param>
		/// <param name="cache"><see cref="PerseusBitmapCache"/> instance that caches tiles.</param>
		/// <param name="keepTopmost">Flag, that determines when we should keep tiles in memory.</param>
		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

		/// <summary>
		/// Tiles are held in memory as 16-bit grayscale, matching the disk format, so no pixel
		/// conversion happens on load or save.
		/// </summary>
		public override PixelFormat Format
		{
			get { return PixelFormat.Format16bppGrayScale; }
		}

		/// <summary>
		/// Fixed to the same 16-bit grayscale as Format; the save path rejects any image whose
		/// format differs.
		/// </summary>
		public override PixelFormat DiskFormat
		{
			get
			{
				return PixelFormat.Format16bppGrayScale;
			}
		}

		#region

		/// <summary>
		/// Performs no conversion: a drawn image is accepted only if it is already in the WPF
		/// equivalent of Format, and any other format throws.
		/// </summary>
		public override System.Windows.Media.Imaging.BitmapSource ConvertDrawnImageToOwnFormat(WpfImages.BitmapSource sourceImage)
		{
			if (sourceImage.Format != Format.ConvertPixelFormat())
			{
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
			}
			return sourceImage;
		}

		/// <summary>
		/// A loaded tile must already be 16-bit grayscale; this provider never converts other
		/// formats on load.
		/// </summary>
		protected override WpfImages.BitmapSource ConvertLoadedImageToOwnFormat(WpfImages.BitmapSource sourceImage)
		{
			if (sourceImage.Format != Format.ConvertPixelFormat())
			{
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
			}
			return sourceImage;
		}

		/// <summary>
		/// Checks against DiskFormat instead of Format, so the save path stays correct if the two
		/// are ever made to differ.
		/// </summary>
		protected override WpfImages.BitmapSource ConvertSavedImageToDiskFormat(WpfImages.BitmapSource sourceImage)
		{
			if (sourceImage.Format != DiskFormat.ConvertPixelFormat())
			{
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), "sourceImage");
			}
			return sourceImage;
		}
		#endregion
	}
}
