/*
 * Checks the cache types' size accounting, eviction and key handling. Each entry costs its pixel
 * bytes plus a fixed 1024 bytes, so a 4 by 4 32-bit bitmap costs 4*4*4 + 1024 = 1088, and the
 * capacities below are multiples of that. Tick separates access times so least-recently-used order
 * is deterministic. Eviction and Clear dispose bitmaps, which the tests detect through
 * Bitmap.Width throwing ArgumentException on a disposed image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using Rendario.Imaging;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class BitmapCacheTests
	{
		private const long Size4x4 = 4 * 4 * 4 + 1024;

		private static Bitmap NewBitmap()
		{
			return new Bitmap(4, 4, PixelFormat.Format32bppArgb);
		}

		/// <summary>
		/// Lets the clock move on, so entries get distinct access times.
		/// </summary>
		private static void Tick()
		{
			var now = DateTime.Now;
			// Spins until DateTime.Now changes, which on a coarse clock can take several
			// milliseconds.
			SpinWait.SpinUntil(() => DateTime.Now > now);
		}

		[Fact]
		public void ReferenceKeepsBitmapAliveAfterRemoveAndReleasesItWhenDisposed()
		{
			var cache = new PerseusBitmapCache(10 * Size4x4);
			var bitmap = NewBitmap();
			Assert.True(cache.Add("a", bitmap));

			var reference = cache.Get("a");
			// The outstanding reference keeps the bitmap alive after removal; only disposing the
			// reference frees it.
			Assert.True(cache.Remove("a"));
			Assert.False(cache.IsCached("a"));
			Assert.Equal(4, reference.Resource.Width);

			reference.Dispose();
			Assert.Throws<ArgumentException>(() => bitmap.Width);
		}

		[Fact]
		public void LeastRecentlyUsedEntryIsEvictedPastTheMaximumSize()
		{
			var cache = new PerseusBitmapCache(2 * Size4x4);
			var a = NewBitmap();
			var b = NewBitmap();
			cache.Add("a", a);
			Tick();
			cache.Add("b", b);
			Tick();
			// Touching a makes b the least recently used entry, so adding c evicts b instead of a.
			cache.Get("a").Dispose();

			cache.Add("c", NewBitmap());

			Assert.True(cache.IsCached("a"));
			Assert.False(cache.IsCached("b"));
			Assert.True(cache.IsCached("c"));
			// Two entries of 1088 bytes fill the 2176-byte capacity exactly.
			Assert.Equal(2 * Size4x4, cache.CurrentCacheSize);
			Assert.Throws<ArgumentException>(() => b.Width);
			Assert.Equal(4, a.Width);
		}

		[Fact]
		public void EntryLargerThanTheCacheIsRefused()
		{
			// One byte short of a single entry, so nothing can ever be added.
			var cache = new PerseusBitmapCache(Size4x4 - 1);

			Assert.False(cache.Add("a", NewBitmap()));
			Assert.False(cache.IsCached("a"));
			Assert.Equal(0, cache.CurrentCacheSize);
		}

		[Fact]
		public void OneBitPixelsAreCountedByTheirBits()
		{
			var cache = new PerseusBitmapCache(1100);

			// At one bit per pixel, 64x64 costs 512 + 1024 = 1536 bytes, over the 1100 limit,
			// while 16x4 costs 8 + 1024 = 1032 and fits.
			Assert.False(cache.Add("a", new Bitmap(64, 64, PixelFormat.Format1bppIndexed)));
			Assert.True(cache.Add("b", new Bitmap(16, 4, PixelFormat.Format1bppIndexed)));
			Assert.Equal(16 * 4 / 8 + 1024, cache.CurrentCacheSize);
		}

		[Fact]
		public void GetFreeItemReturnsNothingWhileThereIsRoom()
		{
			var cache = new PerseusBitmapCache(3 * Size4x4);
			cache.Add("a", NewBitmap());

			// While there is room the cache hands nothing out, whatever the predicate.
			Assert.Null(cache.GetFreeItem(b => true, TimeSpan.Zero));
			Assert.True(cache.IsCached("a"));
		}

		[Fact]
		public void GetFreeItemWhenFullReturnsOnlyAFreeSuitableUnprotectedEntry()
		{
			var cache = new PerseusBitmapCache(2 * Size4x4);
			var held = NewBitmap();
			var free = NewBitmap();
			cache.Add("held", held);
			cache.Add("free", free);
			Tick();

			using (cache.Get("held"))
			{
				// With a one-hour TimeSpan nothing qualifies, and with a predicate rejecting free
				// only held remains, which the open reference protects.
				Assert.Null(cache.GetFreeItem(b => true, TimeSpan.FromHours(1)));
				Assert.Null(cache.GetFreeItem(b => b != free, TimeSpan.Zero));

				// The returned bitmap leaves the cache without being disposed, so the caller can
				// reuse it.
				Assert.Same(free, cache.GetFreeItem(b => true, TimeSpan.Zero));
			}

			Assert.False(cache.IsCached("free"));
			Assert.True(cache.IsCached("held"));
			Assert.Equal(Size4x4, cache.CurrentCacheSize);
			Assert.Equal(4, free.Width);
		}

		[Fact]
		public void InvalidMarkFollowsMoveAndIsClearedByAddingAgain()
		{
			var cache = new PerseusBitmapCache(10 * Size4x4);
			cache.Add("a", NewBitmap());
			cache.Add("taken", NewBitmap());
			cache.Invalidate("a");

			// Move refuses an existing target key, and a successful move carries the invalid mark
			// to the new key.
			Assert.False(cache.Move("a", "taken"));
			Assert.True(cache.Move("a", "b"));

			Assert.False(cache.IsInvalid("a"));
			Assert.True(cache.IsInvalid("b"));

			cache.Remove("b");
			// Adding under the key again clears the mark it carried before the Remove.
			cache.Add("b", NewBitmap());
			Assert.False(cache.IsInvalid("b"));
		}

		[Fact]
		public void SwapExchangesEntriesAndClearForgetsInvalidMarks()
		{
			var cache = new PerseusBitmapCache(10 * Size4x4);
			var a = NewBitmap();
			var b = NewBitmap();
			cache.Add("a", a);
			cache.Add("b", b);
			string key;

			Assert.True(cache.Swap("a", "b"));
			Assert.True(cache.IsCached(a, out key));
			Assert.Equal("b", key);
			Assert.False(cache.Swap("a", "missing"));
			// Swapping a key with itself succeeds and changes nothing, so key a still holds bitmap
			// b.
			Assert.True(cache.Swap("a", "a"));
			Assert.True(cache.IsCached(b, out key));
			Assert.Equal("a", key);

			cache.InvalidateAll();
			Assert.True(cache.IsInvalid("a") && cache.IsInvalid("b"));
			cache.Clear();
			Assert.False(cache.IsCached("a"));
			Assert.Equal(0, cache.CurrentCacheSize);
			Assert.False(cache.IsInvalid("a"));
			Assert.Throws<ArgumentException>(() => a.Width);
		}

		[Theory]
		[InlineData(PixelFormat.Format8bppIndexed, 4 * 4 + 1024)]
		[InlineData(PixelFormat.Format32bppArgb, 4 * 4 * 4 + 1024)]
		public void AllocateFullCapacityFillsTheCache(PixelFormat format, long entrySize)
		{
			// Capacity is three and a half entries, so AllocateFullCapacity creates three whole
			// tiles, for 8-bit tiles 3 * 1040 = 3120 bytes.
			var cache = new TileBitmapCache(4, 4, format, 3 * entrySize + entrySize / 2);

			cache.AllocateFullCapacity();

			Assert.Equal(3, cache.Keys.Count());
			Assert.Equal(3 * entrySize, cache.CurrentCacheSize);
			foreach (var key in cache.Keys.ToList())
			{
				using (var reference = cache.Get(key))
				{
					Assert.Equal(format, reference.Resource.PixelFormat);
					if (format == PixelFormat.Format8bppIndexed)
					{
						// The 8-bit palette entry at 200 is checked to be opaque grey 200.
						Assert.Equal(Color.FromArgb(255, 200, 200, 200), reference.Resource.Palette.Entries[200]);
					}
				}
			}
		}

		[Fact]
		public void RawImageCostIsHeightTimesStridePlusOverheadAndDrivesEviction()
		{
			// Cost is height times stride plus the fixed part: 10 * 100 + 1024 = 2024 bytes.
			const long cost = 10 * 100 + 1024;
			var cache = new RawImageCache(2 * cost);
			var first = new RawImage(new RawImageDescriptor(80, 10, 8, 100), new byte[1000]);
			cache.Add("first", first);
			Tick();
			cache.Add("second", new RawImage(new RawImageDescriptor(80, 10, 8, 100), new byte[1000]));
			Assert.Equal(2 * cost, cache.CurrentCacheSize);

			cache.Add("third", new RawImage(new RawImageDescriptor(80, 10, 8, 100), new byte[1000]));

			Assert.False(cache.IsCached("first"));
			// Eviction frees the raw image, seen as its Data becoming null.
			Assert.Null(first.Data);
			Assert.Equal(2 * cost, cache.CurrentCacheSize);
		}
	}
}
