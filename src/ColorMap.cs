using System.Windows.Media;

namespace Rendario.Applications.Common
{
	/// <summary>
	/// A band of pixel intensities drawn in one colour; the bounds are pixel values, not fractions.
	/// </summary>
	public class ColorMap
	{
		public Color Color { get; set; }
		public double UserMinPixelIntensity { get; set; }
		public double UserMaxPixelIntensity { get; set; }
		public bool IsSolid { get; set; }

		public override bool Equals(object obj)
		{
			ColorMap map = obj as ColorMap;
			return map != null &&
				Color == map.Color &&
				UserMinPixelIntensity.Equals(map.UserMinPixelIntensity) &&
				UserMaxPixelIntensity.Equals(map.UserMaxPixelIntensity) &&
				IsSolid == map.IsSolid;
		}

		public override int GetHashCode()
		{
			return Color.GetHashCode() ^ UserMinPixelIntensity.GetHashCode() ^ UserMaxPixelIntensity.GetHashCode();
		}
	}
}
