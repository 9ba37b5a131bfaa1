using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class BitmapCacheTests
	{
		private const long Size4x4 = 4 * 4 * 4 + 1024;

		[Fact]
		public void ReferenceKeepsBitmapAliveAfterRemoveAndReleasesItWhenDisposed()
		{
			var cache = new PerseusBitmapCache(10 * Size4x4);
			var bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb);
			Assert.True(cache.Add("a", bitmap));

			var reference = cache.Get("a");
			Assert.True(cache.Remove("a"));
			Assert.False(cache.IsCached("a"));
			Assert.Equal(4, reference.Resource.Width);

			reference.Dispose();
			Assert.Throws<System.ArgumentException>(() => bitmap.Width);
		}
	}
}
