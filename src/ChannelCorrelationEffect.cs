/*
 * Wraps a compiled pixel shader as a WPF ShaderEffect whose dependency properties are each tied to
 * one shader register, so WPF copies a property's value into that register when it changes. The
 * image to process arrives through sampler s0, while colors, intensity bounds, gamma, flags and
 * four color-map slots go to constant registers c0 through c16. The shader object is created
 * lazily once per thread and shared by every instance built on that thread. Callers set the
 * properties and then call UpdateShaderValues, so registers still holding their defaults are also
 * sent before the effect is attached.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Flag-like settings such as IsInverted, ZeroIsTransparent and IsAdditive are doubles rather
    /// than bools because WPF shader constants accept only floating-point based types;
    /// ChannelCorrelationShader writes 0.0 or 1.0 into them.
    /// </summary>
    internal class ChannelCorrelationEffect : ShaderEffect
    {
        //Pixel Shader connection

        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ChannelCorrelationEffect), 0);
        /// <summary>
        /// MainColor goes to c0 as a four-component float and defaults to white; the callback index
        /// on each property below is the register number it fills.
        /// </summary>
        public static readonly DependencyProperty MainColorProperty = DependencyProperty.Register("MainColor", typeof(Color), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(0)));
        /// <summary>
        /// PixelMin and PixelMax (c1, c2) default to 0 and 1; ChannelCorrelationShader copies its
        /// own values in unchanged, unlike the color-map bounds, which it divides by the source's
        /// full-scale value.
        /// </summary>
        public static readonly DependencyProperty PixelMinProperty = DependencyProperty.Register("PixelMin", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty PixelMaxProperty = DependencyProperty.Register("PixelMax", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty GammaProperty = DependencyProperty.Register("Gamma", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(4)));
        /// <summary>
        /// PixelDepth (c5) defaults to 8; ChannelCorrelationShader sets it to 8.0 or 16.0 from the
        /// source bitmap's bits per pixel.
        /// </summary>
        public static readonly DependencyProperty PixelDepthProperty = DependencyProperty.Register("PixelDepth", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(8)), PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty ZeroIsTransparentProperty = DependencyProperty.Register("ZeroIsTransparent", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(6)));
        /// <summary>
        /// IsAdditive sits at c16, after the color-map registers c8 to c15, so registers c0 to c16
        /// are all taken and a new constant must not reuse any of them.
        /// </summary>
        public static readonly DependencyProperty IsAdditiveProperty = DependencyProperty.Register("IsAdditive", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(16)));

        /// <summary>
        /// NumColorMaps (c7) says how many of the four map slots hold data;
        /// ChannelCorrelationShader never sets it above 2.
        /// </summary>
        public static readonly DependencyProperty NumColorMapsProperty = DependencyProperty.Register("NumColorMaps", typeof(double), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(7)));
        /// <summary>
        /// Each color map takes two neighboring registers, color then params: c8/c9, c10/c11,
        /// c12/c13, c14/c15. ChannelCorrelationShader puts the map's lower and upper bound as
        /// fractions of full scale in X and Y and a solid flag in Z, and fills unused slots with
        /// (-1, -1, 0).
        /// </summary>
        public static readonly DependencyProperty ColorMap1ColorProperty = DependencyProperty.Register("ColorMap1Color", typeof(Color), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(8)));
        public static readonly DependencyProperty ColorMap1ParamsProperty = DependencyProperty.Register("ColorMap1Params", typeof(Vector3D), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(9)));
        public static readonly DependencyProperty ColorMap2ColorProperty = DependencyProperty.Register("ColorMap2Color", typeof(Color), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(10)));
        public static readonly DependencyProperty ColorMap2ParamsProperty = DependencyProperty.Register("ColorMap2Params", typeof(Vector3D), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(11)));
        public static readonly DependencyProperty ColorMap3ColorProperty = DependencyProperty.Register("ColorMap3Color", typeof(Color), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(12)));
        public static readonly DependencyProperty ColorMap3ParamsProperty = DependencyProperty.Register("ColorMap3Params", typeof(Vector3D), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(13)));
        public static readonly DependencyProperty ColorMap4ColorProperty = DependencyProperty.Register("ColorMap4Color", typeof(Color), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(Colors.White, PixelShaderConstantCallback(14)));
        public static readonly DependencyProperty ColorMap4ParamsProperty = DependencyProperty.Register("ColorMap4Params", typeof(Vector3D), typeof(ChannelCorrelationEffect), new UIPropertyMetadata(new Vector3D(0, 0, 0), PixelShaderConstantCallback(15)));

        /// <summary>
        /// PixelShader is a DispatcherObject tied to the thread that created it, so one instance is
        /// kept per thread; the factory runs the first time Value is read on a thread, and all
        /// effects created there share that instance.
        /// </summary>
        private static readonly ThreadLocal<PixelShader> m_shader = new ThreadLocal<PixelShader>(delegate()
        {
            PixelShader shader = new PixelShader();
            // The pack URI names a compiled shader resource inside the named assembly; renaming or
            // moving that resource breaks loading for every effect of this class.
            shader.UriSource = new Uri("pack://application:,,,/Rendario.Applications.Common;component/Shaders/ChannelCorrelation.ps");
            return shader;
        });

        public ChannelCorrelationEffect()
        {
            // Construct the effect on the thread that will render it, since the shader comes from
            // that thread's slot.
            PixelShader = GetPixelShader();
        }
        //Update shader values
        public void UpdateShaderValues()
        {
            //Call this after setting values to place values
            //... in DependencyProperties and thereby the PixelShader
            UpdateShaderValue(InputProperty);
            // Property callbacks fire only when a value changes, so without these calls any
            // register still at its default would not be sent; ChannelCorrelationShader calls this
            // after setting all values and before attaching the effect.
            UpdateShaderValue(MainColorProperty);
            UpdateShaderValue(PixelMinProperty);
            UpdateShaderValue(PixelMaxProperty);
            UpdateShaderValue(GammaProperty);
            UpdateShaderValue(IsInvertedProperty);
            UpdateShaderValue(PixelDepthProperty);
            UpdateShaderValue(ZeroIsTransparentProperty);
            UpdateShaderValue(NumColorMapsProperty);
            UpdateShaderValue(ColorMap1ColorProperty);
            UpdateShaderValue(ColorMap1ParamsProperty);
            UpdateShaderValue(ColorMap2ColorProperty);
            UpdateShaderValue(ColorMap2ParamsProperty);
            UpdateShaderValue(ColorMap3ColorProperty);
            UpdateShaderValue(ColorMap3ParamsProperty);
            UpdateShaderValue(ColorMap4ColorProperty);
            UpdateShaderValue(ColorMap4ParamsProperty);
            UpdateShaderValue(IsAdditiveProperty);
        }

        //Brush
        public Brush Input
        {
            // Sampler s0 read by the shader; ChannelCorrelationShader attaches the effect to an
            // Image without assigning this brush and sets it to null after rendering.
            get { return ((Brush)(GetValue(InputProperty))); }
            set { SetValue(InputProperty, value); }
        }
        public Color MainColor
        {
            get { return ((Color)(GetValue(MainColorProperty))); }
            set { SetValue(MainColorProperty, value); }
        }
        public double PixelMin
        {
            get { return ((double)(GetValue(PixelMinProperty))); }
            set { SetValue(PixelMinProperty, value); }
        }
        public double PixelMax
        {
            get { return ((double)(GetValue(PixelMaxProperty))); }
            set { SetValue(PixelMaxProperty, value); }
        }
        public double Gamma
        {
            get { return ((double)(GetValue(GammaProperty))); }
            set { SetValue(GammaProperty, value); }
        }
        public double IsInverted
        {
            get { return ((double)(GetValue(IsInvertedProperty))); }
            set { SetValue(IsInvertedProperty, value); }
        }
        public double PixelDepth
        {
            get { return ((double)(GetValue(PixelDepthProperty))); }
            set { SetValue(PixelDepthProperty, value); }
        }
        public double ZeroIsTransparent
        {
            get { return ((double)(GetValue(ZeroIsTransparentProperty))); }
            set { SetValue(ZeroIsTransparentProperty, value); }
        }
        public double IsAdditive
        {
            get { return ((double)(GetValue(IsAdditiveProperty))); }
            set { SetValue(IsAdditiveProperty, value); }
        }

        public double NumColorMaps
        {
            get { return ((double)(GetValue(NumColorMapsProperty))); }
            set { SetValue(NumColorMapsProperty, value); }
        }
        public Color ColorMap1Color
        {
            get { return ((Color)(GetValue(ColorMap1ColorProperty))); }
            set { SetValue(ColorMap1ColorProperty, value); }
        }
        public Vector3D ColorMap1Params
        {
            get { return ((Vector3D)(GetValue(ColorMap1ParamsProperty))); }
            set { SetValue(ColorMap1ParamsProperty, value); }
        }
        public Color ColorMap2Color
        {
            get { return ((Color)(GetValue(ColorMap2ColorProperty))); }
            set { SetValue(ColorMap2ColorProperty, value); }
        }
        public Vector3D ColorMap2Params
        {
            get { return ((Vector3D)(GetValue(ColorMap2ParamsProperty))); }
            set { SetValue(ColorMap2ParamsProperty, value); }
        }
        public Color ColorMap3Color
        {
            get { return ((Color)(GetValue(ColorMap3ColorProperty))); }
            set { SetValue(ColorMap3ColorProperty, value); }
        }
        public Vector3D ColorMap3Params
        {
            get { return ((Vector3D)(GetValue(ColorMap3ParamsProperty))); }
            set { SetValue(ColorMap3ParamsProperty, value); }
        }
        public Color ColorMap4Color
        {
            get { return ((Color)(GetValue(ColorMap4ColorProperty))); }
            set { SetValue(ColorMap4ColorProperty, value); }
        }
        public Vector3D ColorMap4Params
        {
            get { return ((Vector3D)(GetValue(ColorMap4ParamsProperty))); }
            set { SetValue(ColorMap4ParamsProperty, value); }
        }

        //method
        PixelShader GetPixelShader()
        {
            // Returns this thread's shared instance, creating and loading it on the first call on
            // each thread.
            return m_shader.Value;
        }
    }
}
