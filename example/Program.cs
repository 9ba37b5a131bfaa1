using System;
using System.Globalization;
using Rendario.Applications.Common.TilingMath;
using Rendario.Types;

namespace TilingExample
{
	/// <summary>
	/// Plans a tiled scan: 3 columns by 2 rows of fields 100 wide and 80 high, overlapping by 10 %,
	/// starting at the top-left stage position (1000, 500), and prints where the stage goes.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			const uint columns = 3;
			const uint rows = 2;
			var fieldWidth = new Length(100, LinearUnit.Meters);
			var fieldHeight = new Length(80, LinearUnit.Meters);
			var overlap = new Percentage(10);

			var stage = new StagePositioning(new PointLength(1000, 500, LinearUnit.Meters),
				fieldWidth, fieldHeight, overlap, overlap, false, null, null);

			for (uint row = 0; row < rows; row++)
			{
				for (uint column = 0; column < columns; column++)
				{
					PointLength position = stage.GetPosition(row, column);
					Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "row {0}, column {1}: stage at ({2}, {3})",
						row, column, position.X.RawValue, position.Y.RawValue));
				}
			}

			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "total size: {0} x {1}",
				StagePositioning.GetTotalSize(columns, fieldWidth, overlap).RawValue,
				StagePositioning.GetTotalSize(rows, fieldHeight, overlap).RawValue));
		}
	}
}
