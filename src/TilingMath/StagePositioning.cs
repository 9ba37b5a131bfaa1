using System;
using System.Linq;
using System.Windows;
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
	/// <summary>
	/// Encapsulates calculation of stage movement during tiling based on given parameters.
	/// </summary>
	public class StagePositioning
	{
		private PointLength initialStagePosition;
		private Length horizontalFieldWidth;
		private Length verticalFieldWidth;
		private Percentage overlapX;
		private Percentage overlapY;
		private bool correctionEnabled;
		private PointD stageCorrectionX;
		private PointD stageCorrectionY;
		private Angle scanRotationAngle;

		/// <summary>
		/// Constructor 1
		/// </summary>
		/// <param name="initialStagePosition">Initial stage position - top left</param>
		/// <param name="horizontalFieldWidth">Horizontal field width</param>
		/// <param name="verticalFieldWidth">Vertical field width</param>
		/// <param name="overlapX">Horizontal overlap</param>
		/// <param name="overlapY">Vertical overlap</param>
		/// <param name="correctionEnabled">Gets if stage movement correction is enabled</param>
		/// <param name="stageCorrectionX">Stage movement correction parameters for X axis</param>
		/// <param name="stageCorrectionY">Stage movement correction parameters for Y axis</param>
		/// <param name="scanRot">Scan rotation angle in degrees</param>
		public StagePositioning(
			PointLength initialStagePosition,
			Length horizontalFieldWidth,
			Length verticalFieldWidth,
			Percentage overlapX,
			Percentage overlapY,
			bool correctionEnabled,
			PointD stageCorrectionX,
			PointD stageCorrectionY,
			Angle scanRot = null)
		{
			if (initialStagePosition == null)
				throw new ArgumentException("initialStagePosition cannot be null");
			this.initialStagePosition = initialStagePosition;

			if (horizontalFieldWidth == null)
				throw new ArgumentException("horizontalFieldWidth cannot be null");

			if (horizontalFieldWidth.RawValue <= 0)
				throw new ArgumentException("horizontalFieldWidth must be greater zero");
			this.horizontalFieldWidth = horizontalFieldWidth;

			if (verticalFieldWidth == null)
				throw new ArgumentException("verticalFieldWidth cannot be null");

			if (verticalFieldWidth.RawValue <= 0)
				throw new ArgumentException("verticalFieldWidth must be greater zero");
			this.verticalFieldWidth = verticalFieldWidth;

			this.overlapX = overlapX;
			this.overlapY = overlapY;
			this.correctionEnabled = correctionEnabled;
			this.stageCorrectionX = stageCorrectionX;
			this.stageCorrectionY = stageCorrectionY;
			this.scanRotationAngle = scanRot;
		}

		/// <summary>
		/// Constructor 2
		/// </summary>
		/// <param name="centerPosition">Calculated center position</param>
		/// <param name="columns">Horizontal tiles count</param>
		/// <param name="rows">Vertical tiles count</param>
		/// <param name="horizontalFieldWidth">Horizontal field width</param>
		/// <param name="verticalFieldWidth">Vertical field width</param>
		/// <param name="overlapX">Horizontal overlap</param>
		/// <param name="overlapY">Vertical overlap</param>
		/// <param name="correctionEnabled">Gets if stage movement correction is enabled</param>
		/// <param name="stageCorrectionX">Stage movement correction parameters for X axis</param>
		/// <param name="stageCorrectionY">Stage movement correction parameters for Y axis</param>
		public StagePositioning(
				PointLength centerPosition,
				uint columns, uint rows,
				Length horizontalFieldWidth, Length verticalFieldWidth,
				Percentage overlapX, Percentage overlapY,
				bool correctionEnabled,
				PointD stageCorrectionX, PointD stageCorrectionY) :
			this(CenterToTopLeft(centerPosition, columns, horizontalFieldWidth, overlapX,
					rows, verticalFieldWidth, overlapY),
				horizontalFieldWidth, verticalFieldWidth,
				overlapX, overlapY,
				correctionEnabled,
				stageCorrectionX, stageCorrectionY)
		{
		}

		/// <summary>
		/// Get top left stage position
		/// </summary>
		/// <param name="row">Row number</param>
		/// <param name="column">Column number</param>
		/// <returns></returns>
		public PointLength GetTLPosition(uint row, uint column)
		{
			var result = GetTLPositionIgnoreScanRotation(row, column);
			if (this.scanRotationAngle != null)
				result = RotateForScanRotation(this.initialStagePosition, this.scanRotationAngle, result);
			return result;
		}

		private PointLength GetTLPositionIgnoreScanRotation(uint row, uint column)
		{
			// The step between tiles is the field width less the overlap: for a width of 100 and
			// 10% overlap, the step is 90. A null overlap means no overlap.
			double stepOfX = this.horizontalFieldWidth.RawValue * (1 - (this.overlapX != null ? this.overlapX.RawValue / 100.0 : 0));
			double stepOfY = this.verticalFieldWidth.RawValue * (1 - (this.overlapY != null ? this.overlapY.RawValue / 100.0 : 0));

			double x = this.initialStagePosition.X.RawValue + column * stepOfX;
			// Y decreases with the row number, so the initial position is the top-left corner and
			// rows advance downward.
			double y = this.initialStagePosition.Y.RawValue - row * stepOfY;

			if (this.correctionEnabled)
			{
				// The drift correction adds a linear cross-coupling. X and Y each pick up a
				// fraction of both the column and the row displacement, scaled by the correction
				// vectors.
				x += stepOfX * column  * this.stageCorrectionX.X + stepOfY * row * this.stageCorrectionY.X;
				y += stepOfY * row * this.stageCorrectionY.Y + stepOfX * column  *this.stageCorrectionX.Y;
			}

			return new PointLength(x, y, PointLength.Empty.X.DefaultUnit);
		}

		/// <summary>
		/// Get stage position
		/// </summary>
		/// <param name="row">Row number</param>
		/// <param name="column">Column number</param>
		/// <returns></returns>
		public PointLength GetPosition(uint row, uint column)
		{
			var result = GetTLPositionIgnoreScanRotation(row, column);
			// The tile center lies half a field right of and below its top-left corner. It is
			// computed before rotation so that rotation moves the center itself.
			result.X += this.horizontalFieldWidth / 2.0;
			result.Y -= this.verticalFieldWidth / 2.0;
			if (this.scanRotationAngle != null)
				result = RotateForScanRotation(this.initialStagePosition, this.scanRotationAngle, result);
			return result;
		}

		/// <summary>
		/// Get single field rect
		/// </summary>
		/// <param name="row">Row number</param>
		/// <param name="column">Column number</param>
		/// <returns></returns>
		public RectangleLength GetRect(uint row, uint column)
		{
			// Unlike the positions, this rectangle ignores scan rotation.
			return new RectangleLength(GetTLPositionIgnoreScanRotation(row, column), 
				new SizeLength(this.horizontalFieldWidth, this.verticalFieldWidth));
		}

		/// <summary>
		/// Get region size using tile size and overlap
		/// </summary>
		/// <param name="tiles">Number of tiles</param>
		/// <param name="fieldWidth">Tile width/height</param>
		/// <param name="overlap">Overlap, if null no overlap is used</param>
		/// <returns></returns>
		public static Length GetTotalSize(
			uint tiles,
			Length fieldWidth,
			Percentage overlap)
		{
			var result = fieldWidth.RawValue * tiles;

			if (tiles > 1 && overlap != null && overlap.RawValue != 0.0)
			{
				// Each of the n-1 seams shares an overlap: with 3 tiles of 100 at 10% overlap, 300
				// - 2*10 gives 280.
				result -= fieldWidth.RawValue * (overlap.RawValue / 100.0) * (tiles - 1);
			}

			return new Length(result, Length.Zero.DefaultUnit);
		}

		/// <summary>
		/// Get single rect size using region size and overlap
		/// </summary>
		/// <param name="tiles">Number of tiles</param>
		/// <param name="totalWidth">Region width/height</param>
		/// <param name="overlap">Overlap, if null no overlap is used</param>
		/// <returns></returns>
		public static Length GetTileSize(
			uint tiles,
			Length totalWidth,
			Percentage overlap)
		{
			var result = totalWidth.RawValue / tiles;

			if (tiles > 1 && overlap != null && overlap.RawValue != 0.0)
			{
				// This is the inverse of GetTotalSize: with a total of 280, 3 tiles and 10%
				// overlap, 280/(3 - 0.2) gives 100.
				result = totalWidth.RawValue / 
					(tiles - overlap.RawValue / 100.0 * (tiles - 1));
			}

			return new Length(result, Length.Zero.DefaultUnit);
		}

		/// <summary>
		/// Get single tiles count using region size, tile size and overlap
		/// </summary>
		/// <param name="tileWidth">Tile width/height</param>
		/// <param name="totalWidth">Region width/height</param>
		/// <param name="overlap">Overlap, if null no overlap is used</param>
		/// <returns></returns>
		public static uint GetTileCount(
			Length tileWidth,
			Length totalWidth,
			Percentage overlap)
		{
			decimal chopped;
			if (overlap != null)
			{
				chopped = (decimal) tileWidth.RawValue * (decimal) overlap.RawValue / 100;
			}
			else
			{
				chopped = 0;
			}
			// Each tile beyond the first adds its width minus the overlap: with a total of 280, a
			// width of 100 and 10% overlap, (280-10)/(100-10) gives exactly 3.
			decimal exactTileCount = ((decimal) totalWidth.RawValue - chopped) /
				((decimal) tileWidth.RawValue - chopped);

			// Truncating to two decimals before the ceiling stops tiny rounding excesses, such as
			// 3.004, from adding an extra tile. A result of zero or less, as when the region is
			// smaller than the overlap, becomes a single tile.
			int result = (int) Math.Ceiling(Math.Truncate(exactTileCount * 10 * 10) / 100);

			return result <= 0 ? 1 : (uint) result;
		}
		
		/// <summary>
		/// Calculates top left position from given center location.
		/// </summary>
		/// <param name="center">The desired center position.</param>
		/// <param name="columns">Horizontal tiles count.</param>
		/// <param name="horizontalFieldWidth">Horizontal field width.</param>
		/// <param name="overlapX">Horizontal overlap.</param>
		/// <param name="rows">Vertical tiles count.</param>
		/// <param name="verticalFieldWidth">Vertical field width.</param>
		/// <param name="overlapY">Vertical overlap.</param>
		/// <returns></returns>
		public static PointLength CenterToTopLeft(PointLength center, 
			uint columns, Length horizontalFieldWidth, Percentage overlapX, 
			uint rows, Length verticalFieldWidth, Percentage overlapY)
		{
			return CenterToTopLeft(center, columns, horizontalFieldWidth, overlapX,
			                       rows, verticalFieldWidth, overlapY, null);
		}
		
		/// <summary>
		/// Calculates top left position from given center location.
		/// </summary>
		/// <param name="center">The desired center position.</param>
		/// <param name="columns">Horizontal tiles count.</param>
		/// <param name="horizontalFieldWidth">Horizontal field width.</param>
		/// <param name="overlapX">Horizontal overlap.</param>
		/// <param name="rows">Vertical tiles count.</param>
		/// <param name="verticalFieldWidth">Vertical field width.</param>
		/// <param name="overlapY">Vertical overlap.</param>
		/// <param name="scanRot">Scan rotation angle in degrees.</param>
		/// <returns></returns>
		public static PointLength CenterToTopLeft(PointLength center,
			uint columns, Length horizontalFieldWidth, Percentage overlapX,
			uint rows, Length verticalFieldWidth, Percentage overlapY,
			Angle scanRot)
		{
			Length totalWidth = StagePositioning.GetTotalSize(
				columns, horizontalFieldWidth, overlapX);
			Length totalHeight = StagePositioning.GetTotalSize(
				rows, verticalFieldWidth, overlapY);

			// The region extends right of and below the top-left corner, hence the minus X
			// half-width and the plus Y half-height.
			var result = center - new SizeLength(((Length)(totalWidth / 2.0)), -((Length)(totalHeight / 2.0)));
			if (scanRot != null)
				result = StagePositioning.RotateForScanRotation(center, scanRot, result);
			return result;
		}

		private static PointLength RotateForScanRotation(PointLength center, Angle scanRot, PointLength result)
		{
			System.Windows.Media.Matrix matrix = System.Windows.Media.Matrix.Identity;
			// Rotation is about the given pivot in degrees, which keeps that pivot fixed.
			matrix.RotateAt(scanRot.GetValue(AngleUnit.Degrees), center.X.RawValue, center.Y.RawValue);
			Point pt = new Point(result.X.RawValue, result.Y.RawValue);
			pt = matrix.Transform(pt);
			// The result is always labeled in meters while the input raw values are used as-is, so
			// the positions must already be raw values in meters.
			result = new PointLength(pt.X, pt.Y, LinearUnit.Meters);
			return result;
		}
	}
}
