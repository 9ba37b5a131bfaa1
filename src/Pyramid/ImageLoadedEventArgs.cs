using System;

namespace Rendario.Applications.Common.Pyramid
{
	/// <summary>
	/// A queued tile has been loaded; Image is valid only while the handler runs.
	/// </summary>
	public class ImageLoadedEventArgs : EventArgs
	{
		public System.Drawing.Image Image { get; set; }
		public int Level { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
	}

	/// <summary>
	/// A queued tile failed to load.
	/// </summary>
	public class ImageLoadErrorArgs : EventArgs
	{
		public Exception Exception { get; set; }
		public int Level { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
	}
}
