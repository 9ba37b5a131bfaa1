using System;
using System.Windows;
using System.Windows.Media;
using Rendario.Types;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Utility class to calculate scales and angles from WPF matrices.
    /// </summary>
    public static class MatrixUtilities
    {
        /// <summary>
        /// Gets the scale transformation from a <see cref="Matrix"/>.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static double GetScale(Matrix matrix)
        {
            // Length of the first row gives the x-axis scale; for M11 = 3, M12 = 4 it is 5.
            // Non-uniform scale or skew are not reported.
            return ( Math.Sqrt( Math.Pow( matrix.M11 ,2) + Math.Pow(matrix.M12,2) ) );
        }

        /// <summary>
        /// Gets the angle transformation from a <see cref="Matrix"/>.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public static Angle GetAngle(Matrix matrix)
        {
			// Transforms a horizontal segment 200 units long. Translation cancels in the
			// difference, leaving the direction of the x-axis.
			var armPoints = new[]
			{
				new Point(-100, 0),
				new Point(100, 0),
			};
    		matrix.Transform(armPoints);
			double fx = armPoints[0].X;
			double fy = armPoints[0].Y;
			double sx = armPoints[1].X;
			double sy = armPoints[1].Y;
			double xdiff = sx - fx;
			double ydiff = sy - fy;

			double rad = Math.Sqrt(Math.Pow(xdiff, 2) + Math.Pow(ydiff, 2));
			// A matrix that collapses the x-axis has no defined angle, so it throws instead of
			// returning atan2(0, 0).
			if (rad < 1e-9)
				throw new ArgumentException("Points are too close to be of value");

			// Result lies in (-180, 180]; for example M11 = 0, M12 = 1 gives 90 degrees.
			var angleRadians = Math.Atan2(ydiff / rad, xdiff / rad);
			var angleDegrees = (180.0 * angleRadians) / Math.PI;
			return new Angle(angleDegrees, AngleUnit.Degrees);
        }

        /// <summary>
        /// Flips a matrix vertically. Also flips the offset.
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
		public static Matrix FlipMatrix(Matrix matrix)
        {
            // Negates the off-diagonal terms and OffsetY, which is the same as conjugating by a
            // y-axis reflection.
            return new Matrix(matrix.M11, -matrix.M12, -matrix.M21, matrix.M22, matrix.OffsetX, -matrix.OffsetY);
        }


		/// <summary>
		/// Transforms a point[] set of points. It's like Matrix.Transform, but doesn't require an instance of matrix.
		/// </summary>
		/// <param name="m11"></param>
		/// <param name="m12"></param>
		/// <param name="m21"></param>
		/// <param name="m22"></param>
		/// <param name="offsetX"></param>
		/// <param name="offsetY"></param>
		/// <param name="pts"></param>
		public static void FastTransform(double m11, double m12, double m21, double m22, double offsetX, double offsetY, Point[] pts)
		{
			// Points are transformed in place.
			var matrix = new Matrix(m11, m12, m21, m22, offsetX, offsetY);
			matrix.Transform(pts);
		}
	}
}
