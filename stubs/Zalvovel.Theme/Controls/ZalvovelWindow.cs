// Stand-in for Zalvovel.Theme.Controls.ZalvovelWindow of the maker's WPF theme library: the window every
// program window derives from. It brings the theme's resources (Themes/Theme.xaml) to the application and
// gives the window's Win32 handle.
using System;
using System.Windows;
using System.Windows.Interop;

namespace Zalvovel.Theme.Controls
{
    public class ZalvovelWindow : Window
    {
        private static readonly Uri ThemeSource = new Uri("pack://application:,,,/Zalvovel.Theme;component/Themes/Theme.xaml");
        private static bool _themeMerged;

        public ZalvovelWindow()
        {
            // The theme's keyed resources are looked up by FindResource from any window, so they are merged
            // once into the application's resources (into the window's own when there is no application).
            Application app = Application.Current;
            if (app == null)
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeSource });
            else if (!_themeMerged)
            {
                app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeSource });
                _themeMerged = true;
            }
        }

        /// <summary>
        /// The window's Win32 handle; IntPtr.Zero until the window has been shown (source initialized).
        /// </summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }
    }
}
