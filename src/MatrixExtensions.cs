/*
 * Copies the six elements of a System.Drawing matrix, in the order M11, M12, M21, M22, OffsetX,
 * OffsetY, into a WPF matrix.
 */
using BmpMatrix = System.Drawing.Drawing2D.Matrix;
using System.Windows.Media;

namespace Rendario.Applications.Common
{
	/// <summary>
	/// Converts <see cref="System.Drawing.Drawing2D.Matrix"/> to <see cref="System.Windows.Media.Matrix"/>
	/// </summary>
	public static class MatrixExtensions
	{
		public static Matrix ToMediaMatrix(this BmpMatrix me)
		{
			return new System.Windows.Media.Matrix(me.Elements[0], me.Elements[1], me.Elements[2], me.Elements[3], me.Elements[4], me.Elements[5]);
		}
	}
}
