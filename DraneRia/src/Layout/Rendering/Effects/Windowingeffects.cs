/*
 * Two WPF pixel-shader effects, each loading its own compiled shader, expose identical window,
 * brightness, contrast and invert settings as dependency properties. Each property's metadata
 * callback copies its value into a numbered shader constant register, and the input brush binds to
 * sampler register 0. Each constructor sets the shader first and then pushes every property once,
 * so the shader starts from the registered defaults. The two classes differ only in the shader
 * file they load.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DraneRia.Layout.Rendering.Effects
{
    public class WindowLevelLinearEffect : ShaderEffect
    {
        /// <summary>
        /// A pack URI built from the assembly resource prefix and the shader path; the compiled .ps
        /// file must be present as a resource at that path.
        /// </summary>
        private readonly PixelShader _pixelShader = new PixelShader
        {
            UriSource = new Uri(AppManager.AssemblyResourceName + "component/ShaderEffects/WLLinear.ps")
        };

        public WindowLevelLinearEffect()
        {
            // This assignment must come first, because the UpdateShaderValue calls below write
            // into the current PixelShader.
            PixelShader = _pixelShader;

            // Without these calls a constant register keeps no value until its property first
            // changes; each call sends the current value, such as WindowCenter's default 0.5 into
            // register 1.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(WindowWidthProperty);
            UpdateShaderValue(WindowCenterProperty);
            UpdateShaderValue(WindowMinProperty);
            UpdateShaderValue(WindowMaxProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(InvertProperty);
        }

        /// <summary>
        /// Sampler register 0; its default is the implicit input, so the effect samples the
        /// rendered image of the element it is applied to.
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(WindowLevelLinearEffect), 0);

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// Register 0, default 1.0. The shader constants are floats, so each double is narrowed
        /// when it is copied.
        /// </summary>
        public static readonly DependencyProperty WindowWidthProperty = DependencyProperty.Register("ww", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));

        public double WindowWidth
        {
            get => (double)GetValue(WindowWidthProperty);
            set => SetValue(WindowWidthProperty, value);
        }

        /// <summary>
        /// Register 1, default 0.5.
        /// </summary>
        public static readonly DependencyProperty WindowCenterProperty = DependencyProperty.Register("wc", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(0.5, PixelShaderConstantCallback(1)));

        public double WindowCenter
        {
            get => (double)GetValue(WindowCenterProperty);
            set => SetValue(WindowCenterProperty, value);
        }

        /// <summary>
        /// Registers 2 and 3 hold the minimum and maximum, which default to 0.0 and 1.0.
        /// </summary>
        public static readonly DependencyProperty WindowMinProperty = DependencyProperty.Register("wmin", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public double WindowMin
        {
            get => (double)GetValue(WindowMinProperty);
            set => SetValue(WindowMinProperty, value);
        }

        public static readonly DependencyProperty WindowMaxProperty = DependencyProperty.Register("wmax", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public double WindowMax
        {
            get => (double)GetValue(WindowMaxProperty);
            set => SetValue(WindowMaxProperty, value);
        }

        /// <summary>
        /// Registers 4 and 5 hold brightness and contrast, which both default to 0.0.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register("brightness", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(4)));

        public double Brightness
        {
            get => (double)GetValue(BrightnessProperty);
            set => SetValue(BrightnessProperty, value);
        }

        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register("contrast", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(5)));

        public double Contrast
        {
            get => (double)GetValue(ContrastProperty);
            set => SetValue(ContrastProperty, value);
        }

        /// <summary>
        /// Stored as a double because shader constants take numeric values; the Invert wrapper
        /// below turns the bool into 1.0 or 0.0.
        /// </summary>
        public static readonly DependencyProperty InvertProperty = DependencyProperty.Register("invert", typeof(double), typeof(WindowLevelLinearEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));

        public bool Invert
        {
            // Any nonzero stored value reads as true, so 0.5 written straight to InvertProperty
            // still reports inverted.
            get => (double)GetValue(InvertProperty) != 0;
            set => SetValue(InvertProperty, value ? 1.0 : 0.0);
        }
    }

    /// <summary>
    /// The same property layout and register numbers as the linear effect, but driven by a
    /// different shader file.
    /// </summary>
    public class WindowLevelSigmoidEffect : ShaderEffect
    {
        private readonly PixelShader _pixelShader = new PixelShader
        {
            UriSource = new Uri(AppManager.AssemblyResourceName + "component/ShaderEffects/WLsigmod.ps")
        };

        public WindowLevelSigmoidEffect()
        {
            // As in the linear effect, the shader is set before the constants are pushed so the
            // defaults reach it.
            PixelShader = _pixelShader;

            UpdateShaderValue(InputProperty);
            UpdateShaderValue(WindowWidthProperty);
            UpdateShaderValue(WindowCenterProperty);
            UpdateShaderValue(WindowMinProperty);
            UpdateShaderValue(WindowMaxProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(InvertProperty);
        }

        /// <summary>
        /// Sampler 0, filled by the implicit input of the element the effect is applied to.
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(WindowLevelSigmoidEffect), 0);

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// Registers 0 to 3 again hold width, center, minimum and maximum, with defaults 1.0, 0.5,
        /// 0.0 and 1.0.
        /// </summary>
        public static readonly DependencyProperty WindowWidthProperty = DependencyProperty.Register("ww", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));

        public double WindowWidth
        {
            get => (double)GetValue(WindowWidthProperty);
            set => SetValue(WindowWidthProperty, value);
        }

        public static readonly DependencyProperty WindowCenterProperty = DependencyProperty.Register("wc", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(0.5, PixelShaderConstantCallback(1)));

        public double WindowCenter
        {
            get => (double)GetValue(WindowCenterProperty);
            set => SetValue(WindowCenterProperty, value);
        }

        public static readonly DependencyProperty WindowMinProperty = DependencyProperty.Register("wmin", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public double WindowMin
        {
            get => (double)GetValue(WindowMinProperty);
            set => SetValue(WindowMinProperty, value);
        }

        public static readonly DependencyProperty WindowMaxProperty = DependencyProperty.Register("wmax", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public double WindowMax
        {
            get => (double)GetValue(WindowMaxProperty);
            set => SetValue(WindowMaxProperty, value);
        }

        /// <summary>
        /// Registers 4 to 6 hold brightness, contrast and invert, each defaulting to 0.0.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register("brightness", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(4)));

        public double Brightness
        {
            get => (double)GetValue(BrightnessProperty);
            set => SetValue(BrightnessProperty, value);
        }

        public static readonly DependencyProperty ContrastProperty = DependencyProperty.Register("contrast", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(5)));

        public double Contrast
        {
            get => (double)GetValue(ContrastProperty);
            set => SetValue(ContrastProperty, value);
        }

        public static readonly DependencyProperty InvertProperty = DependencyProperty.Register("invert", typeof(double), typeof(WindowLevelSigmoidEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));

        /// <summary>
        /// The same mapping as the linear effect: true is stored as 1.0, and any nonzero value
        /// reads back as true.
        /// </summary>
        public bool Invert
        {
            get => (double)GetValue(InvertProperty) != 0;
            set => SetValue(InvertProperty, value ? 1.0 : 0.0);
        }
    }
}
