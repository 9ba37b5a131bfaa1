using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace Rendario.Applications.Common
{
	public class TileBitmapCache : PerseusBitmapCache
	{
		// Dimensions of bitmaps in cache
		private int tilePixelWidth;
		private int tilePixelHeight;
		private PixelFormat tilePixelFormat;

		public int TilePixelWidth
		{
			get { return this.tilePixelWidth; }
		}

		public int TilePixelHeight
		{
			get { return this.tilePixelHeight; }
		}

		public PixelFormat TilePixelFormat
		{
			get { return this.tilePixelFormat; }
		}

		public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat)
		{
			this.tilePixelWidth = tilePixelWidth;
			this.tilePixelHeight = tilePixelHeight;
			this.tilePixelFormat = tilePixelFormat;
		}

		/// <summary>
		/// Initialize a PerseusBitmapCache that holds bitmaps of the given dimensions. The cache can 
		/// grow up to the given maximumCacheSize bytes.
		/// </summary>
		/// <param name="tilePixelWidth">Width of bitmaps in pixels.</param>
		/// <param name="tilePixelHeight">Height of bitmaps in pixels.</param>
		/// <param name="tilePixelFormat">Pixel format of bitmaps.</param>
		/// <param name="maximumCacheSize">Maximum cache size in bytes.</param>
		public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat, long maximumCacheSize) :
			base(maximumCacheSize)
		{
			this.tilePixelWidth = tilePixelWidth;
			this.tilePixelHeight = tilePixelHeight;
			this.tilePixelFormat = tilePixelFormat;
		}

		/// <summary>
		/// Fills the cache with bitmaps up to the maximum desired cache size that were specified at construction.
		/// </summary>
		public void AllocateFullCapacity()
		{
			Bitmap bitmap = CreateBitmap();
			// The count comes from one sample bitmap, so every cached bitmap must have identical
			// dimensions and format. The sample counts toward the total and is added before the
			// loop, so at least one bitmap is always added, even when the maximum size is smaller
			// than a single bitmap.
			int bitmaps = (int) (this.MaximumCacheSize/SizeOf(bitmap));
			// A GUID is used in the key so that each placeholder entry is unique and does not
			// replace an earlier one.
			Add(String.Format(CultureInfo.InvariantCulture, "empty_{0}", Guid.NewGuid()), bitmap);

			for (int i = 1; i < bitmaps; i++)
			{
				bitmap = CreateBitmap();
				Add(String.Format(CultureInfo.InvariantCulture, "empty_{0}", Guid.NewGuid()), bitmap);
			}
		}

	    private Bitmap CreateBitmap()
	    {
            Bitmap bitmap = new Bitmap(tilePixelWidth, tilePixelHeight, this.tilePixelFormat);
            // An 8-bit indexed bitmap starts with a palette that is not grayscale, so a 256-level
            // gray ramp is assigned.
            if (this.tilePixelFormat == PixelFormat.Format8bppIndexed)
                bitmap.Palette = CreateGrayscalePalette();
            return bitmap;
	    }

        private ColorPalette CreateGrayscalePalette()
        {
            // The palette is built once and shared by all instances through the static field;
            // Bitmap.Palette returns a copy, so the loop edits that copy before it is assigned.
            // The field is set only once the entries are filled.
            if (palette == null)
            {
                ColorPalette newPalette;
                using (var bitmap = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                {
                    newPalette = bitmap.Palette;
                }

                for (int ix = 0; ix < 256; ++ix)
                {
                    newPalette.Entries[ix] = Color.FromArgb(255, ix, ix, ix);
                }
                palette = newPalette;
            }
            return palette;
        }

	    static ColorPalette palette;
	}
}
