/*
 * Wraps a WPF matrix for data-contract serialization and converts implicitly to and from it.
 * Serializing writes the six values both as doubles and as floats; deserializing rebuilds the
 * matrix from the doubles when present, otherwise from the floats.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;
using System.Windows.Media;
using Matrix = System.Drawing.Drawing2D.Matrix;
using MatrixD = System.Windows.Media.Matrix;

namespace Rendario.Applications.Common
{
	/// <summary>
	/// IsReference=true writes an instance shared by several objects once and restores it as one
	/// shared object.
	/// </summary>
	[DataContract(IsReference=true)]
	public class SerializableMatrix
	{
		[Obsolete("kept around for compatibility. Superseded by MatrixValuesD")]
		[DataMember]
		private float[] MatrixValues;
		[DataMember]
		private double[] MatrixValuesD;

		[Obsolete("kept around for compatibility. Superseded by MatrixD")]
		public Matrix Matrix { get; set; }
		public MatrixD MatrixD { get; set; }

		[OnSerializing]
		private void OnSerializing(StreamingContext context)
		{
			this.MatrixValuesD = new [] { MatrixD.M11, MatrixD.M12, MatrixD.M21, MatrixD.M22, MatrixD.OffsetX, MatrixD.OffsetY };
			// The float copy rounds each value to single precision, so only the double array
			// round-trips exactly.
			this.MatrixValues = new[] { (float) this.MatrixD.M11, (float) this.MatrixD.M12, (float) this.MatrixD.M21, (float) this.MatrixD.M22, (float) this.MatrixD.OffsetX, (float) this.MatrixD.OffsetY };
		}

		// Implicit operator used to keep this API consistently across all the code
		public static implicit operator MatrixD(SerializableMatrix matrix)
		{
			return matrix.MatrixD;
		}

		public static implicit operator SerializableMatrix(MatrixD matrix)
		{
			return new SerializableMatrix {MatrixD = matrix};
		}

		// move the matrix around for MOTION - as we need to support both formats
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// Only the float fallback also fills the legacy Matrix property; with neither array
			// present both properties keep their defaults.
			if (MatrixValuesD == null)
			{
				if (MatrixValues != null)
				{
					this.MatrixD = new MatrixD(
						MatrixValues[0],
						MatrixValues[1],
						MatrixValues[2],
						MatrixValues[3],
						MatrixValues[4],
						MatrixValues[5]);
					Matrix = new Matrix(
						MatrixValues[0],
						MatrixValues[1],
						MatrixValues[2],
						MatrixValues[3],
						MatrixValues[4],
						MatrixValues[5]);
				}
			}
			else
			{
				MatrixD = new MatrixD(
					MatrixValuesD[0],
					MatrixValuesD[1],
					MatrixValuesD[2],
					MatrixValuesD[3],
					MatrixValuesD[4],
					MatrixValuesD[5]);
			}
		}
	}
}
