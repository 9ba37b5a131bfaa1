using System;

using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
	/// <summary>
	/// Base plane class
	/// </summary>
	public class Plane
	{
		private Double a, b, c, d;

		/// <summary>
		/// Constructor. Throws ArgumentException if points are in one line
		/// </summary>
		/// <param name="xy1"></param>
		/// <param name="z1"></param>
		/// <param name="xy2"></param>
		/// <param name="z2"></param>
		/// <param name="xy3"></param>
		/// <param name="z3"></param>
		public Plane(PointLength xy1, Length z1, PointLength xy2, Length z2, PointLength xy3, Length z3)
		{
			// Two edge vectors from the first point; their cross product (a, b, c) is the plane
			// normal, and d places the plane through point 1.
			var n1 = new[] { (xy2.X - xy1.X).RawValue, (xy2.Y - xy1.Y).RawValue, (z2 - z1).RawValue };
			var n2 = new[] { (xy3.X - xy1.X).RawValue, (xy3.Y - xy1.Y).RawValue, (z3 - z1).RawValue };

			this.a = n1[1] * n2[2] - n1[2] * n2[1];
			this.b = n1[2] * n2[0] - n1[0] * n2[2];
			this.c = n1[0] * n2[1] - n1[1] * n2[0];
			this.d = -(a * xy1.X.RawValue + b * xy1.Y.RawValue + c * z1.RawValue);

			// A zero normal means the three points are collinear or coincide.
			if (a == 0 && b == 0 && c == 0)
			{
				throw new ArgumentException("The given points are in line.");
			}
			// With c equal to zero, Z drops out of the plane equation and GetZ would divide by
			// zero.
			if (c == 0)
			{
				throw new ArgumentException("The plane is parallel to Z axis, Z value cannot be determined.");
			}
		}

		/// <summary>
		/// Get Z using the plane's parameters
		/// </summary>
		/// <param name="xy"></param>
		/// <returns></returns>
		public Length GetZ(PointLength xy)
		{
			// The result is solved from a*x + b*y + c*z + d = 0. The raw values are used without
			// unit conversion, so all inputs must share one unit.
			return new Length(
				-(a * xy.X.RawValue + b * xy.Y.RawValue + d) / c, Length.Empty.DefaultUnit);
		}
	}
}
