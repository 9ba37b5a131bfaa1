using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Extensions for System.Drawing.PointF
    /// </summary>
    public static class PointFExtensions
    {
        /// <summary>
        /// Converts System.Drawing.PointF to a System.Windows.Point
        /// </summary>
        /// <param name="me"></param>
        /// <returns></returns>
        public static System.Windows.Point ToWindowsPoint(this System.Drawing.PointF me)
        {
            // float widens to double without loss.
            return new System.Windows.Point(me.X, me.Y);
        }
    }

    /// <summary>
    /// Extensions for System.Windows.Point
    /// </summary>
    public static class WindowsPointExtensions
    {
        /// <summary>
        /// Converts System.Windows.Point to System.Drawing.PointF
        /// </summary>
        /// <param name="me"></param>
        /// <returns></returns>
        public static System.Drawing.PointF ToPointF(this System.Windows.Point me)
        {
            // Narrowing to float drops precision beyond about 7 significant digits; for example
            // 16777217.0 becomes 16777216.
            return new System.Drawing.PointF((float)me.X, (float)me.Y);
        }
    }

    /// <summary>
    /// Extensions to System.Windows.Point[]
    /// </summary>
    public static class SystemPointArrayExtensions
    {
        /// <summary>
        /// Converts System.Windows.Point[] to System.Drawing.PointF[]
        /// </summary>
        /// <param name="me"></param>
        /// <returns></returns>
        public static System.Drawing.PointF[] ToPointFArray(this System.Windows.Point[] me)
        {
            // An empty array gives an empty result. A null array throws NullReferenceException.
            var pointFArray = new System.Drawing.PointF[me.Length];
            for (var i = 0; i < me.Length; i++)
            {
                pointFArray[i] = new PointF((float) me[i].X,(float) me[i].Y);
            }

            return pointFArray;
        }
    }

    /// <summary>
    /// Converts <see cref="System.Windows.Media.Matrix"/> to <see cref="System.Drawing.Drawing2D.Matrix"/>
    /// </summary>
    public static class MediaMatrixExtensions
    {
        /// <summary>
        /// Each element is narrowed to float, so very large offsets lose precision when converted
        /// back.
        /// </summary>
        public static System.Drawing.Drawing2D.Matrix ToDrawing2dMatrix(this System.Windows.Media.Matrix me)
        {
            return new System.Drawing.Drawing2D.Matrix(
                (float)me.M11, (float)me.M12,
                (float)me.M21, (float)me.M22,
                (float)me.OffsetX, (float)me.OffsetY);
        }

        /// <summary>
        /// Returns a copy of the matrix.
        /// </summary>
        /// <param name="me"></param>
        /// <returns>A copy of this matrix.</returns>
        public static System.Windows.Media.Matrix Clone(this System.Windows.Media.Matrix me)
        {
            // Matrix is a value struct, so plain assignment copies it too; this returns an equal
            // copy.
            return new System.Windows.Media.Matrix(me.M11, me.M12, me.M21, me.M22, me.OffsetX, me.OffsetY);
        }
    }
}
