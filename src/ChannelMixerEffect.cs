/*
 * Wraps one of two compiled pixel shaders as a WPF ShaderEffect that takes up to four image inputs
 * together with per-input scalar settings. The constructor picks the shader from its flag, and the
 * class itself never changes that choice afterwards. Inputs are bound to samplers s0 to s3 and the
 * scalars to constant registers c0 to c8. Callers set the properties and then call
 * UpdateShaderValues, so values still at their defaults are pushed too. Each shader is loaded once
 * per thread and shared by every effect created on that thread.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Additive and opacity settings are doubles because WPF shader constants accept only
    /// floating-point based types; the additive values default to 0.
    /// </summary>
    internal class ChannelMixerEffect : ShaderEffect
    {
        //Pixel Shader engine

        private static ThreadLocal<PixelShader> m_shaderStandard = new ThreadLocal<PixelShader>(delegate()
        {
            // PixelShader is a DispatcherObject tied to the thread that created it, so one
            // instance is kept per thread; the factory runs the first time Value is read on each
            // thread.
            PixelShader shader = new PixelShader();
            shader.UriSource = new Uri("pack://application:,,,/Rendario.Applications.Common;component/Shaders/ChannelMixer.ps");
            return shader;
        });

        private static ThreadLocal<PixelShader> m_shaderTrueAdditive = new ThreadLocal<PixelShader>(delegate()
        {
            PixelShader shader = new PixelShader();
            // This shader is loaded only on threads that construct an effect with the flag set,
            // because ThreadLocal runs its factory lazily.
            shader.UriSource = new Uri("pack://application:,,,/Rendario.Applications.Common;component/Shaders/ChannelMixerTrueAdditive.ps");
            return shader;
        });

        //Pixel Shader connection

        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ChannelMixerEffect), 0);
        /// <summary>
        /// The index passed here is the sampler register the shader reads, so Input through Input4
        /// map to s0 through s3 in order.
        /// </summary>
        public static readonly DependencyProperty Input2Property = ShaderEffect.RegisterPixelShaderSamplerProperty("Input2", typeof(ChannelMixerEffect), 1);
        public static readonly DependencyProperty Input3Property = ShaderEffect.RegisterPixelShaderSamplerProperty("Input3", typeof(ChannelMixerEffect), 2);
        public static readonly DependencyProperty Input4Property = ShaderEffect.RegisterPixelShaderSamplerProperty("Input4", typeof(ChannelMixerEffect), 3);
        /// <summary>
        /// NumInputs (c0) defaults to 0; since it is a double, callers pass a count such as 3.0.
        /// </summary>
        public static readonly DependencyProperty NumInputsProperty = DependencyProperty.Register("NumInputs", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(0)));
        /// <summary>
        /// Additive1 to Additive4 occupy c1 to c4, defaulting to 0.
        /// </summary>
        public static readonly DependencyProperty Additive1Property = DependencyProperty.Register("Additive1", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(1)));
        public static readonly DependencyProperty Additive2Property = DependencyProperty.Register("Additive2", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(2)));
        public static readonly DependencyProperty Additive3Property = DependencyProperty.Register("Additive3", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(3)));
        public static readonly DependencyProperty Additive4Property = DependencyProperty.Register("Additive4", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(0)), PixelShaderConstantCallback(4)));
        /// <summary>
        /// Opacity1 to Opacity4 occupy c5 to c8 and default to 1; the register is the number in the
        /// name plus 4, so Opacity3 goes to c7.
        /// </summary>
        public static readonly DependencyProperty Opacity1Property = DependencyProperty.Register("Opacity1", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(5)));
        public static readonly DependencyProperty Opacity2Property = DependencyProperty.Register("Opacity2", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(6)));
        public static readonly DependencyProperty Opacity3Property = DependencyProperty.Register("Opacity3", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(7)));
        public static readonly DependencyProperty Opacity4Property = DependencyProperty.Register("Opacity4", typeof(double), typeof(ChannelMixerEffect), new UIPropertyMetadata(((double)(1)), PixelShaderConstantCallback(8)));


        /// <summary>
        /// The default false selects the standard shader and true selects the true-additive one;
        /// both come from this thread's cached instances.
        /// </summary>
        public ChannelMixerEffect(bool useTrueAdditiveOpaqueBlending = false) {
            if (useTrueAdditiveOpaqueBlending)
            {
                PixelShader = m_shaderTrueAdditive.Value;
            }
            else
            {
                PixelShader = m_shaderStandard.Value;
            }
        }
        //Update shader values
        public void UpdateShaderValues()
        {
            //Call this after setting values to place values
            //... in DependencyProperties and thereby the PixelShader
            UpdateShaderValue(InputProperty);
            // Property callbacks fire only when a value changes, so these calls push all four
            // samplers and nine constants, including any still at their defaults.
            UpdateShaderValue(Input2Property);
            UpdateShaderValue(Input3Property);
            UpdateShaderValue(Input4Property);
            UpdateShaderValue(NumInputsProperty);
            UpdateShaderValue(Additive1Property);
            UpdateShaderValue(Additive2Property);
            UpdateShaderValue(Additive3Property);
            UpdateShaderValue(Additive4Property);
            UpdateShaderValue(Opacity1Property);
            UpdateShaderValue(Opacity2Property);
            UpdateShaderValue(Opacity3Property);
            UpdateShaderValue(Opacity4Property);
        }
        //Brushes
        public Brush Input
        {
            get { return ((Brush)(GetValue(InputProperty))); }
            set { SetValue(InputProperty, value); }
        }
        public Brush Input2
        {
            get { return ((Brush)(GetValue(Input2Property))); }
            set { SetValue(Input2Property, value); }
        }
        public Brush Input3
        {
            get { return ((Brush)(GetValue(Input3Property))); }
            set { SetValue(Input3Property, value); }
        }
        public Brush Input4
        {
            get { return ((Brush)(GetValue(Input4Property))); }
            set { SetValue(Input4Property, value); }
        }
        //Scalars
        public double NumInputs
        {
            get { return ((double)(GetValue(NumInputsProperty))); }
            set { SetValue(NumInputsProperty, value); }
        }
        public double Additive1
        {
            get { return ((double)(GetValue(Additive1Property))); }
            set { SetValue(Additive1Property, value); }
        }
        public double Additive2
        {
            get { return ((double)(GetValue(Additive2Property))); }
            set { SetValue(Additive2Property, value); }
        }
        public double Additive3
        {
            get { return ((double)(GetValue(Additive3Property))); }
            set { SetValue(Additive3Property, value); }
        }
        public double Additive4
        {
            get { return ((double)(GetValue(Additive4Property))); }
            set { SetValue(Additive4Property, value); }
        }
        public double Opacity1
        {
            get { return ((double)(GetValue(Opacity1Property))); }
            set { SetValue(Opacity1Property, value); }
        }
        public double Opacity2
        {
            get { return ((double)(GetValue(Opacity2Property))); }
            set { SetValue(Opacity2Property, value); }
        }
        public double Opacity3
        {
            get { return ((double)(GetValue(Opacity3Property))); }
            set { SetValue(Opacity3Property, value); }
        }
        public double Opacity4
        {
            get { return ((double)(GetValue(Opacity4Property))); }
            set { SetValue(Opacity4Property, value); }
        }
    }
}
