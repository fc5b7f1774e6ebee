// Stand-in for Zalvovel.Theme.Controls.ProgressRing of the maker's WPF theme library: a spinning ring shown
// while IsActive is true and collapsed otherwise (template in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;

namespace Zalvovel.Theme.Controls
{
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing), new FrameworkPropertyMetadata(true));

        static ProgressRing()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }
}
