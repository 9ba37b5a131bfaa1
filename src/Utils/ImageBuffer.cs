using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Rendario.Applications.Common.Utils
{
	/// <summary>
	/// An unmanaged block of pixels, rows Stride bytes apart; Dispose frees it.
	/// </summary>
	public class ImageBuffer : IDisposable
	{
		public ImageBuffer(int height, int width, PixelFormat format)
		{
			Height = height;
			Width = width;
			Format = format;
			Stride = ImageUtilities.GetStride(width, format);
			Size = Stride * height;
			Buffer = Marshal.AllocHGlobal(Size);
		}

		public IntPtr Buffer { get; private set; }

		/// <summary>
		/// Size of the buffer in bytes.
		/// </summary>
		public int Size { get; private set; }
		public int Stride { get; private set; }
		public int Height { get; private set; }
		public int Width { get; private set; }
		public PixelFormat Format { get; private set; }

		public void Dispose()
		{
			if (Buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(Buffer);
				Buffer = IntPtr.Zero;
			}
		}
	}
}
