/*
 * WPF shader effect that feeds a base image (sampler 0) and an overlay brush (sampler 1) to a
 * compiled pixel shader loaded from the assembly's resources.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Rendario.Applications.Common
{
	internal class SmartOverlayEffect : ShaderEffect
	{
		/// <summary>
		/// The shader.
		/// </summary>
		private static readonly ThreadLocal<PixelShader> _shader = new ThreadLocal<PixelShader>(() => new PixelShader()
		{ UriSource = new Uri("pack://application:,,,/Rendario.Applications.Common;component/Shaders/SmartOverlay.ps") });

		/// <summary>
		/// Base image.
		/// </summary>
		public static readonly DependencyProperty InputProperty =
			ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(SmartOverlayEffect), 0);

		/// <summary>
		/// Overlay.
		/// </summary>
		public static readonly DependencyProperty OverlayProperty =
			ShaderEffect.RegisterPixelShaderSamplerProperty("Overlay", typeof(SmartOverlayEffect), 1);

		/// <summary>
		/// Sets the pixel shader.
		/// </summary>
		public SmartOverlayEffect()
		{
			PixelShader = _shader.Value;
		}

		/// <summary>
		/// Pushes both sampler values to the shader; SmartOverlayShader calls this after setting
		/// Overlay and before attaching the effect.
		/// </summary>
		public void UpdateShaderValues()
		{
			UpdateShaderValue(InputProperty);
			UpdateShaderValue(OverlayProperty);
		}

		public Brush Input
		{
			get { return (Brush)GetValue(InputProperty); }
			set { SetValue(InputProperty, value); }
		}

		public Brush Overlay
		{
			get { return (Brush)GetValue(OverlayProperty); }
			set { SetValue(OverlayProperty, value); }
		}
    }
}
