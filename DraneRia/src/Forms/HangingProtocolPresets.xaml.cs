/*
 * Code-behind for a window whose only logic is a close handler; the rest comes from its markup.
 */
using System.Windows;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for HangingProtocolPresets.xaml
    /// </summary>
    public partial class HangingProtocolPresets : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        public HangingProtocolPresets()
        {
            InitializeComponent();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
