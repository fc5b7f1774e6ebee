/*
 * Code-behind for a modal settings window whose buttons close it through DialogResult.
 */
using System.Windows;

using Zalvovel.Theme.Controls;

namespace WorklistAssistant
{
    public partial class SettingsWindow : ZalvovelWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void ConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // false.
            DialogResult = false;
        }
    }
}
