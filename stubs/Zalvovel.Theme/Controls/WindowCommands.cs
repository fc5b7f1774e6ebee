// Stand-in for Zalvovel.Theme.Controls.WindowCommands of the maker's WPF theme library: a row of commands
// (buttons, labels) laid out left to right (Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;

namespace Zalvovel.Theme.Controls
{
    public class WindowCommands : ItemsControl
    {
        static WindowCommands()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowCommands), new FrameworkPropertyMetadata(typeof(WindowCommands)));
        }
    }
}
