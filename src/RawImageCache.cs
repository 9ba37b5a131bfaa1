using Rendario.Common.Cache;
using Rendario.Imaging;

namespace Rendario.Applications.Common
{
	/// <summary>A a cache class for storing 'raw image' objects, and managing the
	/// amount of memory consumed by the cache storage.</summary>
	public class RawImageCache : PerseusMemoryLimitedCache<RawImage>
	{
		/// <summary>The default RAM (in bytes) allocated for the cache memory:
		/// 100 * 1024 * 1024.</summary>
		public const long DefaultMaximumCacheSize = 100 * 1024 * 1024;

		/// <summary>The number of bytes (added to the calculated image size) to
		/// account for memory overhead of the image structure: 1024</summary>
		private const long ImageMemoryOverhead = 1024;

		/// <summary>Construct a raw image cache with default settings.</summary>
		public RawImageCache()
			: this(DefaultMaximumCacheSize)
		{
		}

		/// <summary>Construct a raw image cache with the a given maximum cache size.</summary>
		/// <param name="maximumCacheSize">The max number of bytes to allocate for the 
		/// raw image cache.</param>
		public RawImageCache(long maximumCacheSize)
			: base(maximumCacheSize)
		{
		}

		/// <summary>Calculate the memory size (retrieval cost) of a cached RawImage 
		/// item. This calculates Height * StrideY of the image descriptor, plus
		/// a given overhead value for the RawImage structure.</summary>
		/// <param name="item">The RawImage object whose cost is to calculated.</param>
		/// <returns>The memory size of the image data plus add'l overhead value.</returns>
		protected override long SizeOf(RawImage item)
		{
			// A null item is still charged the fixed overhead against the cache limit.
			if(item == null)
			{
				return ImageMemoryOverhead;
			}

			long imageHeight = item.Descriptor.Height;
			long imageStrideY = item.Descriptor.StrideY;
			// Both factors are widened to long before multiplying, so large images do not
			// overflow. For example, 1000 rows with a stride of 4096 cost 4,096,000 + 1024 =
			// 4,097,024 bytes.
			return (imageHeight * imageStrideY) + ImageMemoryOverhead;
		}
	}
}
