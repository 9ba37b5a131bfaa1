/*
 * Covers ImageUpdateNotifications, which gathers finished tile requests and reports them through a
 * callback, and the change notification and value equality of PreprocessParameters. Request is a
 * fixed test request whose StillCurrent flag says whether the tile is still wanted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Rendario.Applications.Common.ComputedTileImageProviderUtils;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class NotificationAndParameterTests
	{
		private class Request : ITileRenderRequest
		{
			public Request(int level, int column, int row, bool stillCurrent = true)
			{
				Level = level;
				Column = column;
				Row = row;
				StillCurrent = stillCurrent;
			}

			public int Level { get; private set; }
			public int Column { get; private set; }
			public int Row { get; private set; }
			public bool StillCurrent { get; private set; }
		}

		[Fact]
		public void FinishedTilesAreReportedInOneBatchOnceTheDelayHasPassed()
		{
			var reported = new List<Tuple<int, int, int>>();
			var notifications = new ImageUpdateNotifications(
				(image, level, column, row) => reported.Add(Tuple.Create(level, column, row)),
				TimeSpan.FromMilliseconds(200));

			// An Add before the delay has passed only queues the tile.
			notifications.BeginRequestTimer();
			notifications.Add(new Request(1, 2, 3));
			Assert.Empty(reported);

			Thread.Sleep(300);
			// After 300 ms, past the 200 ms delay, the next Add reports the queued tile and the
			// new one together, in order.
			notifications.BeginRequestTimer();
			notifications.Add(new Request(1, 2, 4));

			Assert.Equal(new[] { Tuple.Create(1, 2, 3), Tuple.Create(1, 2, 4) }, reported);
		}

		[Fact]
		public void FlushSkipsStaleRequestsReportsEachTileOnceAndEmptiesTheQueue()
		{
			var reported = new List<Tuple<int, int, int>>();
			// The callback receives a null image here, and the one-hour delay means only Flush
			// reports anything.
			var notifications = new ImageUpdateNotifications(
				(image, level, column, row) => { Assert.Null(image); reported.Add(Tuple.Create(level, column, row)); },
				TimeSpan.FromHours(1));

			notifications.Add(new Request(0, 1, 2));
			notifications.Add(new Request(0, 1, 2));
			notifications.Add(new Request(0, 3, 4, false));
			// The duplicate is reported once, the stale request not at all, and the second Flush
			// finds the queue empty.
			notifications.Flush();
			notifications.Flush();

			Assert.Equal(new[] { Tuple.Create(0, 1, 2) }, reported);
		}

		[Fact]
		public void PreprocessParametersNotifyOnlyOnARealChange()
		{
			var parameters = new PreprocessParameters();
			var changed = new List<string>();
			parameters.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

			// Assigning 0 and 1, the starting values, is silent, as is repeating 0.8.
			parameters.MinValue = 0.0;
			parameters.MaxValue = 1.0;
			parameters.MinValue = 0.2;
			parameters.MaxValue = 0.8;
			parameters.MaxValue = 0.8;

			Assert.Equal(new[] { "MinValue", "MaxValue" }, changed);
		}

		[Fact]
		public void PreprocessParametersAreEqualByValue()
		{
			var a = new PreprocessParameters { MinValue = 0.1, MaxValue = 0.9 };
			var b = new PreprocessParameters { MinValue = 0.1, MaxValue = 0.9 };
			var c = new PreprocessParameters { MinValue = 0.1, MaxValue = 0.8 };

			Assert.True(a.Equals(b));
			Assert.Equal(a.GetHashCode(), b.GetHashCode());
			Assert.False(a.Equals(c));
			// Null and other types compare unequal rather than throwing.
			Assert.False(a.Equals(null));
			Assert.False(a.Equals("a"));
		}
	}
}
