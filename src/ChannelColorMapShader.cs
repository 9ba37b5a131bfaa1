/*
 * Applies a GPU pixel shader to an image off screen and captures the result as a bitmap.
 * ChannelColorMapEffect exposes the shader's input sampler and four constants (color, min, max,
 * solid flag) as dependency properties. ChannelColorMapShader holds plain copies of those settings
 * plus the output DPI. Run lays the source image out in a detached Viewbox, copies the settings
 * onto the reused effect, renders through a RenderTargetBitmap and stores the bitmap in Output.
 * Settings are read only when Run is called, and Source must be set first because Run reads its
 * size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common
{
	internal class ChannelColorMapEffect : ShaderEffect
	{
		/// <summary>
		/// Property-changed callbacks fire only when a value changes, so each UpdateShaderValue
		/// pushes the current default into the shader before anything is set, e.g. White into
		/// register 0 and 1.0 into register 2.
		/// </summary>
		public ChannelColorMapEffect()
		{
			PixelShader = GetPixelShader();
			UpdateShaderValue(InputProperty);
			UpdateShaderValue(ColorProperty);
			UpdateShaderValue(PixelMinProperty);
			UpdateShaderValue(PixelMaxProperty);
			UpdateShaderValue(IsSolidProperty);
		}

		/// <summary>
		/// Sampler register 0; when Input is left unset, WPF supplies the element the effect is
		/// applied to, here the Image, as the shader's input.
		/// </summary>
		public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(ChannelColorMapEffect), 0);

		public Brush Input
		{
			get
			{
				return (Brush)GetValue(InputProperty);
			}
			set
			{
				SetValue(InputProperty, value);
			}
		}

		/// <summary>
		/// Bound to shader constant register 0; WPF passes the Color to the shader as four floats.
		/// </summary>
		public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(ChannelColorMapEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));

		public Color Color
		{
			get
			{
				return (Color)GetValue(ColorProperty);
			}
			set
			{
				SetValue(ColorProperty, value);
			}
		}

		public static readonly DependencyProperty PixelMinProperty = DependencyProperty.Register("PixelMin", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

		public double PixelMin
		{
			get
			{
				return (double)GetValue(PixelMinProperty);
			}
			set
			{
				SetValue(PixelMinProperty, value);
			}
		}

		public static readonly DependencyProperty PixelMaxProperty = DependencyProperty.Register("PixelMax", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

		public double PixelMax
		{
			get
			{
				return (double)GetValue(PixelMaxProperty);
			}
			set
			{
				SetValue(PixelMaxProperty, value);
			}
		}

		/// <summary>
		/// Held as a double rather than a bool because shader constants are floating-point; Run
		/// writes 1 or 0.
		/// </summary>
		public static readonly DependencyProperty IsSolidProperty = DependencyProperty.Register("IsSolid", typeof(double), typeof(ChannelColorMapEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

		public double IsSolid
		{
			get
			{
				return (double)GetValue(IsSolidProperty);
			}
			set
			{
				SetValue(IsSolidProperty, value);
			}
		}

		private PixelShader GetPixelShader()
		{

			PixelShader pixelShader=new PixelShader();
			// The pack URI names the compiled shader as a resource of the named assembly, and the
			// PixelShader loads it from there.
			pixelShader.UriSource=new Uri(@"pack://application:,,,/Rendario.Applications.Common;component/Shaders/ChannelColorMap.ps");
			return pixelShader;
		}
	}

	public class ChannelColorMapShader
	{
		#region Properties

		/// <summary>
		/// A WPF device-independent unit is 1/96 inch, so at 96 DPI one unit equals one pixel.
		/// </summary>
		const double WPF_DPI_X=96.0;
		const double WPF_DPI_Y=96.0;

		double dpiX=WPF_DPI_X;
		public double DpiX
		{
			get { return dpiX; }
			set { dpiX=value; }
		}

		double dpiY=WPF_DPI_Y;
		public double DpiY
		{
			get { return dpiY; }
			set { dpiY=value; }
		}

		private ImageSource source;
		public ImageSource Source
		{
			get { return source; }
			set
			{
				if(source!=value)
				{
					source=value;
				}
			}
		}

		Color color=Colors.White;
		public Color Color
		{
			get { return color; }
			set
			{
				if(color!=value)
				{
					color=value;
				}
			}
		}

		private double pixelMin;
		public double PixelMin
		{
			get { return pixelMin; }
			set
			{
				if(pixelMin!=value)
				{
					pixelMin=value;
				}
			}
		}

		double pixelMax=1.0;
		public double PixelMax
		{
			get { return pixelMax; }
			set
			{
				if(pixelMax!=value)
				{
					pixelMax=value;
				}
			}
		}

		private bool isSolid;
		public bool IsSolid
		{
			get { return isSolid; }
			set
			{
				if(isSolid!=value)
				{
					isSolid=value;
				}
			}
		}

		private BitmapSource output;
		public BitmapSource Output
		{
			get { return output; }
			private set
			{
				if(output!=value)
				{
					output=value;
				}
			}
		}

		#endregion

		private Image img;
		private Viewbox viewbox;
		private ChannelColorMapEffect effect;

		public ChannelColorMapShader()
		{
			img=new Image();
			img.Stretch=System.Windows.Media.Stretch.None;

			viewbox=new Viewbox();
			viewbox.Stretch=Stretch.None;
			viewbox.Child=img;

			effect=new ChannelColorMapEffect();
			img.Effect=effect;
		}

		public void Run()
		{
			img.BeginInit();
			// Source.Width and Height are in device-independent units, so the Image takes the
			// source's size at 96 DPI.
			img.Width=Source.Width;
			img.Height=Source.Height;
			img.Source=Source;
			img.EndInit();
			// The Viewbox is not in any window, so no layout pass runs on its own; Measure and
			// Arrange at the image size give it a size before it can be rendered.
			viewbox.Measure(new System.Windows.Size(img.Width, img.Height));
			viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));
			viewbox.UpdateLayout();

			effect.Color=color;
			effect.PixelMin=PixelMin;
			effect.PixelMax=PixelMax;

			// The bool becomes the 1 or 0 float that the shader constant expects.
			if(IsSolid==true)
			{
				effect.IsSolid=1;
			}
			else
			{
				effect.IsSolid=0;
			}
		
			// Pixel size scales with DPI: a source 200 units wide at DpiX 192 gives 200*192/96 =
			// 400 pixels, so the same layout is drawn at twice the resolution. The int cast
			// truncates fractional sizes.
			RenderTargetBitmap rtb=new RenderTargetBitmap((int)(img.Width*DpiX/WPF_DPI_X), (int)(img.Height*DpiY/WPF_DPI_Y), DpiX, DpiY, PixelFormats.Pbgra32);
			rtb.Render(viewbox);
			Output=rtb;

			// The source is cleared so it is not held between runs; Output keeps the rendered
			// copy. The effect is made once and reused, so its Input keeps the implicit input.
			img.Source=null;
			rtb=null;
		}
	}
}
