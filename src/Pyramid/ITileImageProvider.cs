/*
 * Declares the contract of a tile pyramid store in which each tile is addressed by level, column
 * and row. Tiles can be checked against a cache, fetched directly, or queued for background
 * loading, with the outcome reported through QueuedImageLoaded or QueuedImageError. Save, move,
 * delete and ImageChanged keep stored tiles in step with edits, and MoveImage returns whether the
 * move took place.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Rendario.Common.Cache;

namespace Rendario.Applications.Common.Pyramid
{
	/// <summary>
	/// A pyramid of tiles addressed by level, column and row, served from a cache and loaded on
	/// request.
	/// </summary>
	public interface ITileImageProvider
	{
		string FilePathTemplate { get; }
		Size TileSize { get; }
		PixelFormat Format { get; }
		IPreprocessParameters PreprocessParameters { get; set; }

		event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
		event EventHandler<ImageLoadErrorArgs> QueuedImageError;

		void QueueLoad(int level, int column, int row);
		ImageCacheState CheckImage(int level, int column, int row);
		Bitmap GetImageCopy(int level, int column, int row);
		Reference<Bitmap> GetImage(int level, int column, int row);
		Bitmap CreateImage(Size size);
		BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage);
		void SaveImage(Bitmap image, int level, int column, int row);
		void DeleteImage(int level, int column, int row);
		bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow);
		void ImageChanged(int level, int column, int row);
		void DeleteAll();
		void DeleteCache();

		BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette);
	}
}
