/*
 * Renders a BitmapSource through ChannelCorrelationEffect into a reusable RenderTargetBitmap
 * without putting anything on screen. The constructor builds an Image inside a Viewbox, lays them
 * out once at the given size and allocates the output bitmap. Run then copies this object's
 * settings onto a fresh effect, attaches it to the Image, renders the Viewbox into Output and
 * detaches everything again. Settings are only stored until Run reads them, so changes take effect
 * on the next Run, and each Run overwrites the same Output bitmap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Windows.Controls;

namespace Rendario.Applications.Common
{
    public class ChannelCorrelationShader
    {
        public BitmapSource Source
        {
            get
            {
                return this.source;
            }
            set
            {
                if (!Object.ReferenceEquals(this.source, value))
                {
                    this.source = value;
                }
            }
        }

        public Color MainColor
        {
            get
            {
                return this.mainColor;
            }
            set
            {
                if (this.mainColor != value)
                {
                    this.mainColor = value;
                }
            }
        }

        public double PixelMin
        {
            get
            {
                return this.pixelMin;
            }
            set
            {
                if (this.pixelMin != value)
                {
                    this.pixelMin = value;
                }
            }
        }

        public double PixelMax
        {
            get
            {
                return this.pixelMax;
            }
            set
            {
                if (this.pixelMax != value)
                {
                    this.pixelMax = value;
                }
            }
        }

        public double Gamma
        {
            get
            {
                return this.gamma;
            }
            set
            {
                if (this.gamma != value)
                {
                    this.gamma = value;
                }
            }
        }

        public bool IsInverted
        {
            get
            {
                return this.isInverted;
            }
            set
            {
                if (this.isInverted != value)
                {
                    this.isInverted = value;
                }
            }
        }

        public bool ZeroIsTransparent
        {
            get
            {
                return this.zeroIsTransparent;
            }
            set
            {
                if (this.zeroIsTransparent != value)
                {
                    this.zeroIsTransparent = value;
                }
            }
        }

        public bool IsAdditive
        {
            get;set;
        }

        /// <summary>
        /// Callers fill this list; Run reads only its first two entries, in order, into map slots
        /// one and two.
        /// </summary>
        public IList<ColorMap> ColorMaps
        {
            get
            {
                return this.colorMaps;
            }
        }

        /// <summary>
        /// Always the bitmap created in the constructor; each Run clears and redraws it, so a
        /// caller holding it sees the latest render.
        /// </summary>
        public BitmapSource Output
        {
            get
            {
                return this.outputBitmap;
            }
        }

        /// <summary>
        /// WPF measures layout in units of 1/96 inch, so these convert layout sizes to pixel counts
        /// at the requested DPI.
        /// </summary>
        const double WPF_DPI_X = 96.0;

        const double WPF_DPI_Y = 96.0;

        private double dpiX = WPF_DPI_X;
        private double dpiY = WPF_DPI_Y;
        int width;
        int height;
        Color mainColor = Colors.White;
        /// <summary>
        /// img inside viewbox forms a visual tree that is never placed in a window; Run renders
        /// viewbox directly.
        /// </summary>
        Image img;
        Viewbox viewbox;
        ChannelCorrelationEffect effect;
        RenderTargetBitmap outputBitmap;
        BitmapSource source;
        double pixelMin;
        double pixelMax = 1.0;
        double gamma = 1.0;
        bool isInverted = false;
        bool zeroIsTransparent = false;
        IList<ColorMap> colorMaps = new List<ColorMap>();

        public ChannelCorrelationShader(int width, int height, double dpiX, double dpiY)
        {
            this.width = width;
            this.height = height;
            this.dpiX = dpiX;
            this.dpiY = dpiY;
            IsAdditive = false;

            //Define a Source and a DestinationChannel

            //Source
            img = new Image();
            img.Width = width;
            img.Height = height;
            img.Stretch = Stretch.None;

            //Destination
            viewbox = new Viewbox();
            viewbox.Stretch = Stretch.None;
            viewbox.Child = img;
            // Measure and Arrange are called by hand because the Viewbox has no parent to lay it
            // out, and an element that was never arranged renders nothing.
            viewbox.Measure(new Size(img.Width, img.Height));
            viewbox.Arrange(new Rect(0, 0, img.Width, img.Height));

            // Pixel size scales layout size by DPI over 96, truncated: width 512 at dpiX 192 gives
            // 512 * 192 / 96 = 1024 pixels. Pbgra32 is the only pixel format RenderTargetBitmap
            // accepts.
            outputBitmap = new RenderTargetBitmap((int)(img.Width * dpiX / WPF_DPI_X), (int)(img.Height * dpiY / WPF_DPI_Y), dpiX, dpiY, PixelFormats.Pbgra32);
        }

        public void Run()
        {
            //Apply shader to source
            img.Source = Source;
            // A fresh effect is made on each Run, on the calling thread, so it uses that thread's
            // shader.
            effect = new ChannelCorrelationEffect();
            effect.MainColor = this.mainColor;
            effect.PixelMin = this.PixelMin;
            effect.PixelMax = this.PixelMax;
            effect.Gamma = this.Gamma;
            if (IsInverted) effect.IsInverted = 1.0;
            else effect.IsInverted = 0.0;
            if (ZeroIsTransparent) effect.ZeroIsTransparent = 1.0;
            else effect.ZeroIsTransparent = 0.0;
            if (IsAdditive) effect.IsAdditive = 1.0;
            else effect.IsAdditive = 0.0;

            double maxPixelValue;
            // Source must be set before Run. Its bit count picks the full-scale value for
            // normalizing map bounds, 255 for 8 bits and 65535 for 16; a depth with no case, such
            // as 24, throws NotSupportedException.
            switch (Source.Format.BitsPerPixel)
            {
                case 8:
                    maxPixelValue = 255.0;
                    effect.PixelDepth = 8.0;
                    break;
                case 16:
                    maxPixelValue = 65535.0;
                    effect.PixelDepth = 16.0;
                    break;
                case 32:
                    maxPixelValue = 65535.0;
                    effect.PixelDepth = 16.0;
                    break;
                default:
                    throw new NotSupportedException(String.Format("BitDepth {0} is not supported.", Source.Format.BitsPerPixel));

            }

            int num = ColorMaps.Count;
            // Maps beyond the first two are ignored.
            if (num > 2) {
                num = 2;
            }
            effect.NumColorMaps = num;
            // Every slot first gets (-1, -1, 0), so slots without a map differ from the (0, 0, 0)
            // default a fresh effect would otherwise send.
            effect.ColorMap1Params = new Vector3D(-1, -1, 0);
            effect.ColorMap2Params = new Vector3D(-1, -1, 0);
            effect.ColorMap3Params = new Vector3D(-1, -1, 0);
            effect.ColorMap4Params = new Vector3D(-1, -1, 0);
            for (int i = 0; i < num; i++) {
                ColorMap map = ColorMaps[i];
                // Bounds become fractions of full scale: on a 16-bit source, 1000 and 30000 give
                // about 0.0153 and 0.4578; Z is 1.0 for a solid map and 0.0 otherwise.
                Vector3D param = new Vector3D(map.UserMinPixelIntensity / maxPixelValue, map.UserMaxPixelIntensity / maxPixelValue, ((map.IsSolid) ? 1.0 : 0.0));
                switch (i) {
                    case 0:
                        effect.ColorMap1Color = map.Color;
                        effect.ColorMap1Params = param;
                        break;
                    case 1:
                        effect.ColorMap2Color = map.Color;
                        effect.ColorMap2Params = param;
                        break;
                    case 2:
                        effect.ColorMap3Color = map.Color;
                        effect.ColorMap3Params = param;
                        break;
                    case 3:
                        effect.ColorMap4Color = map.Color;
                        effect.ColorMap4Params = param;
                        break;
                }
            }
            // Registers are pushed before the effect is attached, so values left at their defaults
            // reach the shader too.
            effect.UpdateShaderValues();
            img.Effect = effect;

            //Update layout for destination
            viewbox.UpdateLayout();

            // Clear comes first because Render draws over what the bitmap already holds; without
            // it, the previous Run's pixels would show wherever the new image is transparent.
            outputBitmap.Clear();
            //Render!
            outputBitmap.Render(viewbox);

            // Detaching the effect and source drops the references to this Run's bitmap and
            // effect; the rendered pixels stay in Output.
            img.Effect = null;
            effect.Input = null;
            effect = null;
            img.Source = null;
        }
    }
}
