/*
 * Blends an overlay bitmap onto a base bitmap by rendering a WPF pixel shader effect, with all WPF
 * work sent through one STA task scheduler. The constructor builds an Image inside a Viewbox, laid
 * out at the given size, plus two writable staging bitmaps and a render target, all 96 DPI
 * Pbgra32. Run copies the GDI+ inputs into the staging bitmaps, attaches a new effect, renders the
 * viewbox into the target and copies it into result, then detaches everything. Each call blocks
 * until its STA work ends, and Dispose releases the scheduler.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common.Utils;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace Rendario.Applications.Common.Shaders
{
	/// <summary>
	/// Processes two images with a Smart Overlay and writes result to an output image.
	/// Note: delete after use to release STA thread.
	/// </summary>
	public sealed class SmartOverlayShader : IDisposable
	{
		private const double WPF_DPI_X = 96.0;
		private const double WPF_DPI_Y = 96.0;
		private readonly StaDedicatedThreadTaskScheduler staTaskScheduler;

		private Image img;
		private Viewbox viewbox;

		private SmartOverlayEffect effect;

		private RenderTargetBitmap outputBitmap;
		private WriteableBitmap writableBaseImage;
		private WriteableBitmap writableOverlay;
		
		/// <summary>
		/// Initialize the SmartOverlayShader.
		/// </summary>
		/// <param name="imageSize">Size of the input and output images in pixels.</param>
		public SmartOverlayShader(System.Drawing.Size imageSize)
		{
			staTaskScheduler = new StaDedicatedThreadTaskScheduler();
			// WPF objects belong to the thread that creates them, so they are built through the
			// same scheduler that Run later uses to touch them.
			RunOnStaThread(() =>
			{
				img = new Image
				{
					Stretch = Stretch.None,
					Width = imageSize.Width,
					Height = imageSize.Height
				};

				viewbox = new Viewbox
				{
					Stretch = Stretch.None,
					Child = img
				};
				// Measure and Arrange at the image size give the viewbox a layout up front, so
				// Render draws the image at 0,0 without scaling.
				viewbox.Measure(new Size(img.Width, img.Height));
				viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));

				writableBaseImage = new WriteableBitmap(
					imageSize.Width, imageSize.Height,
					WPF_DPI_X, WPF_DPI_Y,
					PixelFormats.Pbgra32,
					null);
				writableOverlay = new WriteableBitmap(
					imageSize.Width, imageSize.Height,
					WPF_DPI_X, WPF_DPI_Y,
					PixelFormats.Pbgra32,
					null);

				outputBitmap = new RenderTargetBitmap(
					imageSize.Width, imageSize.Height,
					WPF_DPI_X, WPF_DPI_Y,
					PixelFormats.Pbgra32);
			});
		}
		
		/// <summary>
		/// Blend the overlay onto the base image and write the output to result.
		/// </summary>
		public void Run(Bitmap baseImage, Bitmap overlay, Bitmap result)
		{
			RunOnStaThread(() =>
			{
				ImageUtilities.CopyToBitmapSource(baseImage, this.writableBaseImage);
				ImageUtilities.CopyToBitmapSource(overlay, this.writableOverlay);
				img.Source = this.writableBaseImage;

				// Input is left unset, so sampler 0 takes the image's own content as its implicit
				// input and only the overlay needs a brush.
				this.effect = new SmartOverlayEffect();
				this.effect.Overlay = new ImageBrush(this.writableOverlay);
				this.effect.VerifyAccess();
				this.effect.UpdateShaderValues();
			
				this.img.Effect = this.effect;

				this.viewbox.UpdateLayout();

				// Clearing first keeps pixels from an earlier Run from showing through transparent
				// areas of the new render.
				this.outputBitmap.Clear();
				this.outputBitmap.Render(this.viewbox);
			
				ImageUtilities.CopyToBitmap(this.outputBitmap, result);

				// Detaching the effect and brushes releases references to the staging bitmaps
				// between calls.
				this.img.Effect = null;
				this.effect.Input = null;
				this.effect.Overlay = null;
				this.effect = null;
				this.img.Source = null;
			});
		}

		/// <summary>
		/// Blocks the caller until the action has run; an exception inside the action comes out of
		/// Wait wrapped in an AggregateException.
		/// </summary>
		private void RunOnStaThread(Action action)
		{
			var task = new Task(action);
			task.Start(staTaskScheduler);
			task.Wait();
		}

		public void Dispose()
		{
			this.staTaskScheduler.Dispose();
		}
	}
}
