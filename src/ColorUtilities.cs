/*
 * HSL and RGB each hold three float channels; their property setters clamp to [0,1], while their
 * constructors store values unchanged. ColorUtilities converts between the two models. RGB2HSL
 * goes through System.Drawing.Color's hue, saturation and brightness, and HSL2RGB uses the
 * piecewise formula in hue2rgb. Multiply scales the RGB bytes of a WPF color, clamped to the byte
 * range.
 */
using System;

namespace Rendario.Applications.Common
{
    public class HSL
    {
        private float h;
        private float s;
        private float l;

        public HSL()
        {
            h = s = l = 0;
        }

        /// <summary>
        /// Values are assigned directly without clamping, so out-of-range values stay until they
        /// are written through a property.
        /// </summary>
        public HSL(float h, float s, float l)
        {
            this.h = h;
            this.s = s;
            this.l = l;
        }

        private float Normalized(float number)
        {
            // Clamps to [0,1]. NaN passes through unchanged, because both comparisons are false
            // for it.
            return number > 1.0f ? 1.0f : number < 0.0f ? 0.0f : number;
        }

        public float H
        {
            get { return h; }
            set { h = Normalized(value); }
        }

        public float S
        {
            get { return s; }
            set { s = Normalized(value); }
        }

        public float L
        {
            get { return l; }
            set { l = Normalized(value); }
        }
    }

    public class RGB
    {
        private float r;
        private float g;
        private float b;

        public RGB()
        {
            r = g = b = 0.0f;
        }

        public RGB(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        /// <summary>
        /// For Bgr24 and Bgra32, red is taken from bits 16–23, green from 8–15 and blue from 0–7,
        /// each divided by 255. For example, 0x00FF8000 gives R=1, G≈0.502, B=0. Alpha bits are
        /// ignored. For Rgb24, blue comes from bits 16–23. Any other format throws
        /// NotSupportedException.
        /// </summary>
        public RGB(uint pixel, System.Windows.Media.PixelFormat pixelFormat)
        {
            if (pixelFormat == System.Windows.Media.PixelFormats.Bgr24)
            {
                this.r = (float)((pixel >> 16) & 255) / 255.0f;
                this.g = (float)((pixel >> 8) & 255) / 255.0f;
                this.b = (float)((pixel >> 0) & 255) / 255.0f;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Bgra32)
            {
                this.r = (float)((pixel >> 16) & 255) / 255.0f;
                this.g = (float)((pixel >> 8) & 255) / 255.0f;
                this.b = (float)((pixel >> 0) & 255) / 255.0f;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgb24)
            {
                this.b = (float)((pixel >> 16) & 255) / 255.0f;
                this.g = (float)((pixel >> 8) & 255) / 255.0f;
                this.r = (float)((pixel >> 0) & 255) / 255.0f;
            }
            else
            {
                throw new System.NotSupportedException(String.Format("PixelFormat {0} is not supported.", pixelFormat));
            }            
        }

        private float Normalized(float number)
        {
            return number > 1.0f ? 1.0f : number < 0.0f ? 0.0f : number;
        }

        public float R
        {
            get { return r; }
            set { r = Normalized(value); }            
        }

        public float G
        {
            get { return g; }
            set { g = Normalized(value); }
        }

        public float B
        {
            get { return b; }
            set { b = Normalized(value); }
        }
    }

    /// <summary>
    /// This class contains methods for doing various color operations
    /// </summary>
    public static class ColorUtilities
    {
        /// <summary>
        /// RGB to HSL
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static HSL RGB2HSL(RGB c)
        {
            HSL hsl = new HSL();

            // Channels are scaled by 255 and truncated. FromArgb throws if a channel falls outside
            // 0–255, which can happen with constructor-set values. GetHue returns degrees, so
            // dividing by 360 maps hue into [0,1]. For example, (1,0,0) gives H=0, S=1, L=0.5.
            System.Drawing.Color color = System.Drawing.Color.FromArgb((int)(c.R * 255.0f), (int)(c.G * 255.0f), (int)(c.B * 255.0f));
            hsl.H = color.GetHue() / 360.0f;
            hsl.S = color.GetSaturation();
            hsl.L = color.GetBrightness();            

            return hsl;
        }

        /// <summary>
        /// HSL to RGB
        /// </summary>
        /// <param name="hsl"></param>
        /// <returns></returns>
        public static RGB HSL2RGB(HSL hsl)
        {
            RGB rgb = new RGB();
            
            // Zero saturation is grey, so every channel equals the lightness.
            if(hsl.S == 0.0f)
            {
                rgb.R = rgb.G = rgb.B = hsl.L;
            }
            else
            {
                // q is the upper channel level and p the lower. For example, L=0.5 and S=1 give
                // q=1 and p=0. With H=0, red uses t=1/3 and gets q=1, green uses t=0 and gets p=0,
                // and blue's t=−1/3 wraps to 2/3 and gets p=0, giving (1,0,0).
                float q = hsl.L < 0.5f ? hsl.L * (1.0f + hsl.S) : hsl.L + hsl.S - hsl.L*hsl.S;
                float p = 2.0f * hsl.L - q;
                rgb.R = hue2rgb(p, q, hsl.H + 1.0f/3.0f);
                rgb.G = hue2rgb(p, q, hsl.H);
                rgb.B = hue2rgb(p, q, hsl.H - 1.0f/3.0f);
            }

            return rgb;
        }

        /// <summary>
        /// Helper function for HSL to RGB
        /// </summary>
        /// <param name="p"></param>
        /// <param name="q"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        static private float hue2rgb(float p, float q, float t)
        {
            // A single wrap step is enough for H in [0,1], since H ± 1/3 stays within [−1/3, 4/3].
            if (t < 0.0f)
            {
                ++t;
            }
            if (t > 1.0f)
            {
                --t;
            }
            // The output ramps from p up to q over the first sixth, stays at q until one half,
            // ramps back down to p by two thirds, and stays at p after that.
            if (t < 1.0f / 6.0f)
            {
                return p + (q - p) * 6.0f * t;
            }            
            if (t < 1.0f / 2.0f)
            {
                return q;
            }                
            if (t < 2.0f / 3.0f)
            {
                return p + (q - p) * (2.0f / 3.0f - t) * 6.0f;
            }                

            return p;
        }
       
        public static System.Windows.Media.Color Multiply(System.Windows.Media.Color color, float multiplier)
        {
            System.Windows.Media.Color ret = color;

            // Alpha is never changed, and a multiplier of exactly 1 returns the input as is.
            if (multiplier == 1.0f)
            {
                return ret;
            }

            // The comparison includes alpha, so only opaque white takes this branch. Each channel
            // becomes 255 × multiplier clamped; for example, 0.5 gives 127.
            if (color == System.Windows.Media.Colors.White)
            {
                byte m = Normalize(255.0f * multiplier);
                ret.R = m;
                ret.G = m;
                ret.B = m;
                return ret;
            }

            ret.R = Normalize(color.R * multiplier);
            ret.G = Normalize(color.G * multiplier);
            ret.B = Normalize(color.B * multiplier);

            return ret;
        }

        private static byte Normalize(float color)
        {
            // Clamps to 0–255 and then truncates, so 300 gives 255 and 127.9 gives 127.
            return color < 0 ? (byte)0 : color > 255 ? (byte)255 : (byte)color;
        }
    }
}
