/*
 * Wraps a compiled pixel shader as a WPF effect. The int Brightness and Contrast setters convert
 * their values to doubles and write them to dependency properties, and each property's
 * PixelShaderConstantCallback pushes the value into its shader register. Invert writes 1 or 0 to
 * the third register.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DraneRia.Layout
{
    /// <summary>
    /// Brightness, contrast and negative of a tile image on the GPU. Brightness and Contrast take
    /// the tile values (-255..255); the shader gets brightness as an offset and contrast as a factor
    /// about mid grey. ShaderEffects/BrightContrast.ps registers: c0 brightness, c1 contrast,
    /// c2 invert.
    /// </summary>
    public class BrightContrastEffect : ShaderEffect
    {
        /// <summary>
        /// Shared by all instances; it is loaded from the assembly resource on the first
        /// construction and reused afterwards.
        /// </summary>
        private static PixelShader _pixelShader;

        public BrightContrastEffect()
        {
            if (_pixelShader == null)
            {
                _pixelShader = new PixelShader
                {
                    UriSource = new Uri(AppManager.AssemblyResourceName + "component/ShaderEffects/BrightContrast.ps")
                };
            }
            PixelShader = _pixelShader;

            // Pushes the current values, defaults included, to the sampler and registers, so a new
            // effect renders with offset 0, factor 1 and no inversion before any setter runs.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(BrightnessOffsetProperty);
            UpdateShaderValue(ContrastFactorProperty);
            UpdateShaderValue(InvertValueProperty);
        }

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(BrightContrastEffect), 0);

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public static readonly DependencyProperty BrightnessOffsetProperty = DependencyProperty.Register("BrightnessOffset", typeof(double), typeof(BrightContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty ContrastFactorProperty = DependencyProperty.Register("ContrastFactor", typeof(double), typeof(BrightContrastEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty InvertValueProperty = DependencyProperty.Register("InvertValue", typeof(double), typeof(BrightContrastEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        private int _brightness;
        private int _contrast;

        public int Brightness
        {
            get { return _brightness; }
            set
            {
                _brightness = value;
                // Scales to the shader's 0..1 colour range, e.g. 51 gives 0.2 and -255 gives -1.
                SetValue(BrightnessOffsetProperty, value / 255.0);
            }
        }

        public int Contrast
        {
            get { return _contrast; }
            set
            {
                // For example, 128 gives 255/127 ≈ 2.01 and -128 gives 127/255 ≈ 0.50. Math.Max
                // keeps 255 from dividing by zero. The getter returns this int, not the factor.
                _contrast = value;
                // 0 keeps the image, 255 steepens it 255 times, -255 flattens it to grey.
                SetValue(ContrastFactorProperty, value >= 0 ? 255.0 / Math.Max(1, 255 - value) : (255.0 + value) / 255.0);
            }
        }

        public bool Invert
        {
            // Read back from the register property, so no separate field is kept.
            get { return (double)GetValue(InvertValueProperty) != 0; }
            set { SetValue(InvertValueProperty, value ? 1.0 : 0.0); }
        }
    }
}
