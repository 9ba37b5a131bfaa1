// Stand-in for the maker's Rendario.Imaging library, which cannot be had: a raw image as a block
// of pixel bytes and the descriptor that says how to read them.
using System;

namespace Rendario.Imaging
{
	public class RawImageDescriptor
	{
		public RawImageDescriptor(int width, int height, int bits, int strideY)
		{
			Width = width;
			Height = height;
			Bits = bits;
			StrideY = strideY;
		}

		public int Width { get; private set; }
		public int Height { get; private set; }

		/// <summary>
		/// Bits per pixel: 8, 16 or 32.
		/// </summary>
		public int Bits { get; private set; }

		/// <summary>
		/// Bytes from one row to the next.
		/// </summary>
		public int StrideY { get; private set; }
	}

	public class RawImage : IDisposable
	{
		public RawImage(RawImageDescriptor descriptor, byte[] data)
		{
			Descriptor = descriptor;
			Data = data;
		}

		public RawImageDescriptor Descriptor { get; private set; }

		/// <summary>
		/// Rows of pixels, StrideY bytes apart; null once disposed.
		/// </summary>
		public byte[] Data { get; private set; }

		public void Dispose()
		{
			Data = null;
		}
	}
}
