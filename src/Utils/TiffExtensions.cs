using System;
using System.Windows.Media;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Applications.Common.Utils
{
	/// <summary>
	/// Sets the TIFF tags of a file being written, one setting per call.
	/// </summary>
	public static class TiffExtensions
	{
		public static void SetWidth(this Tiff tiff, int width)
		{
			tiff.SetField(TiffTag.IMAGEWIDTH, width);
		}

		public static void SetHeight(this Tiff tiff, int height)
		{
			tiff.SetField(TiffTag.IMAGELENGTH, height);
		}

		/// <summary>
		/// In dots per inch.
		/// </summary>
		public static void SetHorizontalResolution(this Tiff tiff, double dpi)
		{
			tiff.SetField(TiffTag.XRESOLUTION, dpi);
			tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
		}

		/// <summary>
		/// In dots per inch.
		/// </summary>
		public static void SetVerticalResolution(this Tiff tiff, double dpi)
		{
			tiff.SetField(TiffTag.YRESOLUTION, dpi);
			tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
		}

		public static void SetTileWidth(this Tiff tiff, int tileWidth)
		{
			tiff.SetField(TiffTag.TILEWIDTH, tileWidth);
		}

		public static void SetTileHeight(this Tiff tiff, int tileHeight)
		{
			tiff.SetField(TiffTag.TILELENGTH, tileHeight);
		}

		public static void SetCompression(this Tiff tiff, Compression compression)
		{
			tiff.SetField(TiffTag.COMPRESSION, compression);
		}

		/// <summary>
		/// Rgb24 is written as three 8-bit samples per pixel with RGB photometric interpretation.
		/// </summary>
		public static void SetPixelFormat(this Tiff tiff, PixelFormat pixelFormat)
		{
			if (pixelFormat != PixelFormats.Rgb24)
			{
				throw new NotSupportedException(String.Format("PixelFormat {0} is not supported.", pixelFormat));
			}
			tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
			tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
			tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
		}
	}
}
