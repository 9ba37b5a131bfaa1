/*
 * Unit tests for stage-grid tiling math: tile positions, drift correction, scan rotation, total
 * and tile sizes, tile counts, centering, constructor checks, and a plane through three points.
 * Most tests share one grid that starts at the origin with a 100 by 80 meter field and 10 percent
 * overlap, so each tile steps 90 in x and 72 in y.
 */
using System;
using Rendario.Applications.Common.TilingMath;
using Rendario.Types;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class TilingTests
	{
		private static Length L(double value)
		{
			return new Length(value, LinearUnit.Meters);
		}

		private static PointLength P(double x, double y)
		{
			return new PointLength(x, y, LinearUnit.Meters);
		}

		/// <summary>
		/// Compares raw meter values to nine decimal places, so small rounding errors from overlap
		/// fractions don't fail a test.
		/// </summary>
		private static void AssertAt(double x, double y, PointLength point)
		{
			Assert.Equal(x, point.X.RawValue, 9);
			Assert.Equal(y, point.Y.RawValue, 9);
		}

		private static StagePositioning Grid(bool correction = false, Angle rotation = null)
		{
			return new StagePositioning(P(0, 0), L(100), L(80), new Percentage(10), new Percentage(10),
				correction, new PointD(0.1, 0.2), new PointD(0.3, 0.4), rotation);
		}

		[Fact]
		public void PositionsStepByTheFieldLessTheOverlap()
		{
			var grid = Grid();

			// Expected 180 is two x steps of 90, and -72 is one y step downward, so the second
			// index walks x and the first walks negative y.
			AssertAt(180, -72, grid.GetTLPosition(1, 2));
			// The center lies half a field, 50 right and 40 down, from the top-left corner.
			AssertAt(230, -112, grid.GetPosition(1, 2));
			var rect = grid.GetRect(1, 2);
			AssertAt(180, -72, rect.Location);
			Assert.Equal(100, rect.Size.Width.RawValue);
			Assert.Equal(80, rect.Size.Height.RawValue);
		}

		[Fact]
		public void CorrectionAddsTheCrossCoupledDrift()
		{
			// Expected x adds 0.1 of 180 and 0.3 of 72, and y adds 0.2 of 180 and 0.4 of 72.
			AssertAt(180 + 18 + 21.6, -72 + 28.8 + 36, Grid(true).GetTLPosition(1, 2));
		}

		[Fact]
		public void ScanRotationTurnsPositionsAboutTheStartButNotTheRect()
		{
			var grid = Grid(false, new Angle(90, AngleUnit.Degrees));

			// A 90 degree turn about the origin start sends (180, -72) to (72, 180), a
			// counterclockwise rotation.
			AssertAt(72, 180, grid.GetTLPosition(1, 2));
			AssertAt(112, 230, grid.GetPosition(1, 2));
			AssertAt(180, -72, grid.GetRect(1, 2).Location);
		}

		[Theory]
		[InlineData(3u, 100.0, 10.0, 280.0)]
		[InlineData(1u, 100.0, 10.0, 100.0)]
		[InlineData(4u, 50.0, null, 200.0)]
		public void TotalSizeAndTileSizeAreInverse(uint tiles, double field, double? overlap, double total)
		{
			var percentage = overlap.HasValue ? new Percentage(overlap.Value) : null;

			// Three tiles of 100 at 10 percent give 100 + 2 × 90 = 280, and a null overlap acts as
			// zero, so 4 × 50 = 200.
			Assert.Equal(total, StagePositioning.GetTotalSize(tiles, L(field), percentage).RawValue, 9);
			Assert.Equal(field, StagePositioning.GetTileSize(tiles, L(total), percentage).RawValue, 9);
		}

		[Theory]
		[InlineData(100.0, 280.0, 10.0, 3u)]
		[InlineData(100.0, 280.3, 10.0, 3u)]
		[InlineData(100.0, 281.0, 10.0, 4u)]
		[InlineData(100.0, 5.0, 10.0, 1u)]
		[InlineData(100.0, 250.0, null, 3u)]
		public void TileCountTruncatesToTwoDecimalsAndIsAtLeastOne(double field, double total, double? overlap, uint count)
		{
			var percentage = overlap.HasValue ? new Percentage(overlap.Value) : null;

			// Expected counts match (total − field) / 90 + 1, cut to two decimals and then rounded
			// up. For 280.3 this gives 3.003, cut to 3.00, so 3. For 281 it gives 3.011, cut to
			// 3.01, so 4. For 5 the result is negative and clamps to 1.
			Assert.Equal(count, StagePositioning.GetTileCount(L(field), L(total), percentage));
		}

		[Fact]
		public void CenterToTopLeftAndTheCenteredGridAgree()
		{
			var center = P(100, 100);
			var overlap = new Percentage(10);

			// The spans are 280 and 152, so the corner sits 140 left of and 76 above the center.
			// Turned 90 degrees, the offset (−140, 76) becomes (−76, −140), which gives (24, −40).
			AssertAt(-40, 176, StagePositioning.CenterToTopLeft(center, 3, L(100), overlap, 2, L(80), overlap));
			AssertAt(24, -40, StagePositioning.CenterToTopLeft(center, 3, L(100), overlap, 2, L(80), overlap, new Angle(90, AngleUnit.Degrees)));
			var grid = new StagePositioning(center, 3, 2, L(100), L(80), overlap, overlap, false, null, null);
			AssertAt(-40, 176, grid.GetTLPosition(0, 0));
		}

		[Fact]
		public void ConstructorRejectsMissingOrNonPositiveArguments()
		{
			var overlap = new Percentage(10);

			Assert.Throws<ArgumentException>(() => new StagePositioning(null, L(1), L(1), overlap, overlap, false, null, null));
			Assert.Throws<ArgumentException>(() => new StagePositioning(P(0, 0), null, L(1), overlap, overlap, false, null, null));
			Assert.Throws<ArgumentException>(() => new StagePositioning(P(0, 0), L(0), L(1), overlap, overlap, false, null, null));
			Assert.Throws<ArgumentException>(() => new StagePositioning(P(0, 0), L(1), null, overlap, overlap, false, null, null));
			Assert.Throws<ArgumentException>(() => new StagePositioning(P(0, 0), L(1), L(-1), overlap, overlap, false, null, null));
		}

		[Fact]
		public void PlaneGivesZThroughThreePoints()
		{
			var plane = new Plane(P(0, 0), L(1), P(1, 0), L(2), P(0, 1), L(3));

			// The three points fit z = 1 + x + 2y, so (2, 3) gives 9.
			Assert.Equal(9, plane.GetZ(P(2, 3)).RawValue, 9);
		}

		[Fact]
		public void PlaneRejectsCollinearPointsAndPlanesAlongZ()
		{
			var collinear = Assert.Throws<ArgumentException>(() => new Plane(P(0, 0), L(0), P(1, 1), L(1), P(2, 2), L(2)));
			// The point (0, 0) appears twice with different heights, so the plane runs along Z.
			var vertical = Assert.Throws<ArgumentException>(() => new Plane(P(0, 0), L(0), P(1, 0), L(0), P(0, 0), L(1)));

			Assert.Contains("in line", collinear.Message);
			Assert.Contains("parallel to Z", vertical.Message);
		}
	}
}
