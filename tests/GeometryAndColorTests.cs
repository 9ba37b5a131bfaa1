/*
 * Checks colour conversion, matrix helpers and SerializableMatrix with fixed numbers. HSL
 * components are all on a 0 to 1 scale, hue included, and the matrices use the WPF layout in which
 * M11 and M12 are the image of the x axis.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Rendario.Types;
using Xunit;
using DrawingMatrix = System.Drawing.Drawing2D.Matrix;

namespace Rendario.Applications.Common.Tests
{
	public class GeometryAndColorTests
	{
		/// <summary>
		/// Pure red is hue 0, saturation 1, lightness 0.5; grey has no saturation; for (0.2, 0.4,
		/// 0.6), max 0.6 and min 0.2 give L = 0.4, S = 0.4 / 0.8 = 0.5 and hue 210 degrees, which
		/// is 7/12 of a turn.
		/// </summary>
		[Theory]
		[InlineData(1f, 0f, 0f, 0f, 1f, 0.5f)]
		[InlineData(0.5f, 0.5f, 0.5f, 0f, 0f, 0.5f)]
		[InlineData(0.2f, 0.4f, 0.6f, 7f / 12f, 0.5f, 0.4f)]
		public void RgbAndHslConvertBothWays(float r, float g, float b, float h, float s, float l)
		{
			var hsl = ColorUtilities.RGB2HSL(new RGB(r, g, b));
			var rgb = ColorUtilities.HSL2RGB(new HSL(h, s, l));

			Assert.Equal(h, hsl.H, 2);
			Assert.Equal(s, hsl.S, 2);
			Assert.Equal(l, hsl.L, 2);
			Assert.Equal(r, rgb.R, 3);
			Assert.Equal(g, rgb.G, 3);
			Assert.Equal(b, rgb.B, 3);
		}

		[Fact]
		public void HslAndRgbSettersClampToZeroToOne()
		{
			// The setters clamp: 1.2 and 2 become 1, negatives become 0.
			var hsl = new HSL { H = 1.2f, S = -0.5f, L = 0.25f };
			var rgb = new RGB { R = 2f, G = -1f, B = 0.75f };

			Assert.Equal(new[] { 1f, 0f, 0.25f }, new[] { hsl.H, hsl.S, hsl.L });
			Assert.Equal(new[] { 1f, 0f, 0.75f }, new[] { rgb.R, rgb.G, rgb.B });
		}

		[Fact]
		public void ScaleAndAngleAreReadFromTheMatrix()
		{
			var rotated = new Matrix(0, 2, -2, 0, 10, 20);

			// (3, 4, -4, 3) is a rotation scaled by sqrt(9 + 16) = 5; (0, 2, -2, 0) is a 90 degree
			// rotation with scale 2.
			Assert.Equal(5.0, MatrixUtilities.GetScale(new Matrix(3, 4, -4, 3, 0, 0)), 9);
			Assert.Equal(2.0, MatrixUtilities.GetScale(rotated), 9);
			Assert.Equal(90.0, MatrixUtilities.GetAngle(rotated).GetValue(AngleUnit.Degrees), 9);
			// An x-axis image of (1, -1) points at -45 degrees; when M11 and M12 are both zero the
			// angle is undefined and GetAngle throws.
			Assert.Equal(-45.0, MatrixUtilities.GetAngle(new Matrix(1, -1, 1, 1, 0, 0)).GetValue(AngleUnit.Degrees), 9);
			Assert.Throws<ArgumentException>(() => MatrixUtilities.GetAngle(new Matrix(0, 0, 0, 1, 5, 5)));
		}

		[Fact]
		public void FlipAndFastTransform()
		{
			var points = new[] { new Point(1, 1), new Point(-2, 0) };

			// Points are transformed in place: (1, 1) becomes (2*1 + 10, 3*1 + 20) = (12, 23).
			MatrixUtilities.FastTransform(2, 0, 0, 3, 10, 20, points);

			// FlipMatrix negates M12, M21 and OffsetY and keeps the rest.
			Assert.Equal(new Matrix(1, -2, -3, 4, 5, -6), MatrixUtilities.FlipMatrix(new Matrix(1, 2, 3, 4, 5, 6)));
			Assert.Equal(new[] { new Point(12, 23), new Point(6, 20) }, points);
		}

		[Fact]
		public void MatricesAndPointsConvertBetweenDrawingAndWindows()
		{
			var media = new Matrix(1, 2, 3, 4, 5.5, 6.5);

			var drawing = media.ToDrawing2dMatrix();

			// Drawing matrices hold floats; these values are exact as floats, so the round trip
			// compares equal.
			Assert.Equal(new[] { 1f, 2f, 3f, 4f, 5.5f, 6.5f }, drawing.Elements);
			Assert.Equal(media, drawing.ToMediaMatrix());
			Assert.Equal(media, media.Clone());
			Assert.Equal(new Point(1.5, -2), new System.Drawing.PointF(1.5f, -2f).ToWindowsPoint());
			Assert.Equal(new System.Drawing.PointF(1.5f, -2f), new Point(1.5, -2).ToPointF());
			Assert.Equal(new[] { new System.Drawing.PointF(1, 2), new System.Drawing.PointF(3, 4) },
				new[] { new Point(1, 2), new Point(3, 4) }.ToPointFArray());
		}

		/// <summary>
		/// Serializes with DataContractSerializer, lets the caller edit the XML, then reads it
		/// back.
		/// </summary>
		private static SerializableMatrix RoundTrip(SerializableMatrix matrix, Func<XDocument, XDocument> edit)
		{
			var serializer = new DataContractSerializer(typeof(SerializableMatrix));
			var stream = new MemoryStream();
			serializer.WriteObject(stream, matrix);
			stream.Position = 0;
			var xml = edit(XDocument.Load(stream));
			return (SerializableMatrix)serializer.ReadObject(xml.CreateReader());
		}

		[Fact]
		public void SerializableMatrixRoundTripsAndLoadsTheLegacyFloatForm()
		{
			// 1e9 + 0.25 needs double precision and becomes 1e9 as a float, and 1.1 becomes the
			// nearest float, which makes the float path visible.
			var matrix = new Matrix(1.1, 2, 3, 4, 1e9 + 0.25, 6);

			SerializableMatrix copy = RoundTrip(matrix, xml => xml);
			SerializableMatrix legacy = RoundTrip(matrix, xml =>
			{
				// Without MatrixValuesD the loader uses the float values, so the result carries
				// float precision.
				xml.Root.Elements().Single(e => e.Name.LocalName == "MatrixValuesD").Remove();
				return xml;
			});

			Assert.Equal(matrix, (Matrix)copy);
			Assert.Equal(new Matrix(1.1f, 2, 3, 4, 1e9f, 6), (Matrix)legacy);
#pragma warning disable 618
			Assert.Equal(new[] { 1.1f, 2f, 3f, 4f, 1e9f, 6f }, legacy.Matrix.Elements);
			// After a normal round trip the obsolete float Matrix property stays null; warning 618
			// is the obsolete-member warning.
			Assert.Null(copy.Matrix);
#pragma warning restore 618
		}
	}
}
