/*
 * Dialog listing hanging protocol presets. Each selection change applies the chosen preset at once
 * to the application's selected item, and Save closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using DraneRia.Layout;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for ToolPresets.xaml
    /// </summary>
    public partial class ToolPresets
    {
        public ToolPresets()
        {
            InitializeComponent();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is applied while the application has no selected item.
            if (AppManager.Instance.SelectedItem != null)
            {
                var preset = (sender as ListBox).SelectedItem as HangingProtocolPreset;
                if (preset != null)
                    preset.ApplyPreset(AppManager.Instance.SelectedItem);
            }
        }
    }
}
