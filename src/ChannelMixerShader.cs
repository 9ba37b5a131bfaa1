using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common;

namespace Rendario.Applications.Common
{
	/// <summary>
	/// Processes up to four images with a channel mixing and writes result to
	/// an output image.
	/// </summary>
	public class ChannelMixerShader
	{
		private const double WPF_DPI_X = 96.0;
		private const double WPF_DPI_Y = 96.0;
		private readonly bool useTrueAdditiveOpaqueBlending;

		private Image img;
		private Viewbox viewbox;
		private double dpiX = WPF_DPI_X;
		private double dpiY = WPF_DPI_Y;

		private int width;
		private int height;

		private ChannelMixerEffect effect;

		private RenderTargetBitmap outputBitmap;
		
		private IList<ChannelMixerSource> sources = new List<ChannelMixerSource>();

		/// <summary>
		/// Channel sources.
		/// </summary>
		public IList<ChannelMixerSource> Sources
		{
			get { return this.sources; }
		}

		/// <summary>
		/// Output image
		/// </summary>
		public BitmapSource Output
		{
			get { return this.outputBitmap; }
		}

		/// <summary>
		/// Initialize the ChannelMixerShader.
		/// </summary>
		/// <param name="width">Width of output image.</param>
		/// <param name="height">Height of output image.</param>
		/// <param name="dpiX">Horizontal DPI of input/output images.</param>
		/// <param name="dpiY">Input image vertical DPI of input/output images.</param>
		public ChannelMixerShader(
			int width, int height,
			double dpiX, double dpiY,
			bool useTrueAdditiveOpaqueBlending = false)
		{
			this.height = height;
			this.width = width;
			this.dpiX = dpiX;
			this.dpiY = dpiY;
			this.useTrueAdditiveOpaqueBlending = useTrueAdditiveOpaqueBlending;

			this.img = new Image();
			this.img.Stretch = Stretch.None;
			this.img.Width = width;
			this.img.Height = height;

			this.viewbox = new Viewbox();
			this.viewbox.Stretch = Stretch.None;
			this.viewbox.Child = this.img;
			// The viewbox is measured and arranged once here because it is never placed in a
			// visual tree; without a layout pass Render would draw nothing.
			this.viewbox.Measure(new Size(this.img.Width, this.img.Height));
			this.viewbox.Arrange(new Rect(0, 0, this.img.Width, this.img.Height));

			// The bitmap is sized in device pixels: at 192 DPI a 100-unit-wide image gives a
			// 200-pixel-wide target, while the Image itself is laid out in 96-DPI units.
			this.outputBitmap = new RenderTargetBitmap(
				(int)(this.img.Width * dpiX / WPF_DPI_X),
				(int)(this.img.Height * dpiY / WPF_DPI_Y),
				dpiX, dpiY,
				PixelFormats.Pbgra32);
		}
		
		/// <summary>
		/// Perform channel mixing of the assigned sources into the output image.
		/// </summary>
		public void Run()
		{
			if (this.Sources.Count == 0)
				throw new Exception("Shader must have at least one source assigned.");

			if (this.Sources.Count > 4)
				throw new Exception("Shader can have at most four sources assigned.");

			// first source draws to channel 1 of ChannelMixer
			// The first source is the image's own content, which the effect receives as its
			// implicit input, so it needs no brush.
			this.img.Source = this.Sources[0].BitmapSource;

			// A fresh effect per run ensures that inputs, opacities and additive flags left over
			// from a previous run with more sources do not leak into this one.
			this.effect = new ChannelMixerEffect(useTrueAdditiveOpaqueBlending); // reset effect because UpdateShaderValues affects all additional channels
			this.effect.Additive1 = this.Sources[0].Additive ? 1 : 0;
			// A hidden source keeps its input slot but gets zero opacity, so channel numbering
			// stays tied to list position.
			if (this.Sources[0].IsVisible)
				this.effect.Opacity1 = this.Sources[0].Opacity;
			else
				this.effect.Opacity1 = 0;
			
			// set parameters for up to 4 channels, additional channels than configured will be ignored
			// by the shader
			for (int i = 1; i < this.Sources.Count; ++i)
			{
				ImageBrush brush = new ImageBrush(this.Sources[i].BitmapSource);

				switch (i)
				{
					case 1:
						this.effect.Input2 = brush;
						this.effect.Additive2 = this.Sources[i].Additive ? 1 : 0;
						if (this.Sources[i].IsVisible)
							this.effect.Opacity2 = this.Sources[i].Opacity;
						else
							this.effect.Opacity2 = 0;
						break;
					case 2:
						this.effect.Input3 = brush;
						this.effect.Additive3 = this.Sources[i].Additive ? 1 : 0;
						if (this.Sources[i].IsVisible)
							this.effect.Opacity3 = this.Sources[i].Opacity;
						else
							this.effect.Opacity3 = 0;
						break;
					case 3:
						this.effect.Input4 = brush;
						this.effect.Additive4 = this.Sources[i].Additive ? 1 : 0;
						if (this.Sources[i].IsVisible)
							this.effect.Opacity4 = this.Sources[i].Opacity;
						else
							this.effect.Opacity4 = 0;
						break;
				}
			}
			
			// specify actual number of inputs for shader so it does not have to process more that is valid
			this.effect.NumInputs = this.Sources.Count;
			// Throws if called off the thread that owns the effect, so Run must be called on the
			// same dispatcher thread that created this object.
			this.effect.VerifyAccess();
			this.effect.UpdateShaderValues();
			
			this.img.Effect = this.effect;

			// The effect was attached after the last layout pass, so layout is refreshed before
			// rendering.
			this.viewbox.UpdateLayout();

			// The target is reused between runs and is cleared so that pixels from a previous
			// result do not remain.
			this.outputBitmap.Clear();
			this.outputBitmap.Render(this.viewbox);
			
			// All references to the source bitmaps are dropped after rendering so they are not
			// held until the next run; Output stays valid.
			this.img.Effect = null;
			this.effect.Input = null;
			this.effect.Input2 = null;
			this.effect.Input3 = null;
			this.effect.Input4 = null;
			this.effect = null;
			this.img.Source = null;

		}
	}
}
