// Stand-in for the maker's Rendario.Types library, which cannot be had: lengths, points, sizes,
// percentages and angles as plain raw values. A unit is carried along but nothing is converted,
// so every value a caller combines must already share one unit.
namespace Rendario.Types
{
	public enum LinearUnit
	{
		Meters
	}

	public enum AngleUnit
	{
		Degrees
	}

	public class Length
	{
		public Length(double value, LinearUnit unit)
		{
			RawValue = value;
			DefaultUnit = unit;
		}

		public static readonly Length Empty = new Length(0, LinearUnit.Meters);
		public static readonly Length Zero = new Length(0, LinearUnit.Meters);

		public double RawValue { get; private set; }

		/// <summary>
		/// The unit of RawValue.
		/// </summary>
		public LinearUnit DefaultUnit { get; private set; }

		public static Length operator +(Length a, Length b)
		{
			return new Length(a.RawValue + b.RawValue, a.DefaultUnit);
		}

		public static Length operator -(Length a, Length b)
		{
			return new Length(a.RawValue - b.RawValue, a.DefaultUnit);
		}

		public static Length operator /(Length a, double divisor)
		{
			return new Length(a.RawValue / divisor, a.DefaultUnit);
		}

		public static Length operator -(Length a)
		{
			return new Length(-a.RawValue, a.DefaultUnit);
		}
	}

	public class PointLength
	{
		public PointLength(double x, double y, LinearUnit unit)
		{
			X = new Length(x, unit);
			Y = new Length(y, unit);
		}

		/// <summary>
		/// A new origin point on every call, since X and Y can be set.
		/// </summary>
		public static PointLength Empty
		{
			get { return new PointLength(0, 0, LinearUnit.Meters); }
		}

		public Length X { get; set; }
		public Length Y { get; set; }

		public static PointLength operator -(PointLength point, SizeLength size)
		{
			return new PointLength((point.X - size.Width).RawValue, (point.Y - size.Height).RawValue, point.X.DefaultUnit);
		}
	}

	public class SizeLength
	{
		public SizeLength(Length width, Length height)
		{
			Width = width;
			Height = height;
		}

		public Length Width { get; private set; }
		public Length Height { get; private set; }
	}

	public class RectangleLength
	{
		public RectangleLength(PointLength location, SizeLength size)
		{
			Location = location;
			Size = size;
		}

		public PointLength Location { get; private set; }
		public SizeLength Size { get; private set; }
	}

	public class Percentage
	{
		public Percentage(double value)
		{
			RawValue = value;
		}

		/// <summary>
		/// In percent: 10 means 10 %.
		/// </summary>
		public double RawValue { get; private set; }
	}

	public class PointD
	{
		public PointD(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; private set; }
		public double Y { get; private set; }
	}

	public class Angle
	{
		private readonly double value;

		public Angle(double value, AngleUnit unit)
		{
			this.value = value;
		}

		public double GetValue(AngleUnit unit)
		{
			return value;
		}
	}
}
