/*
 * Modal message box: ShowModal opens the dialog and turns the clicked button's Tag into a
 * MessageBoxResult.
 */
using System.Windows;
using System.Windows.Controls;

using Zalvovel.Theme.Controls;

namespace WorklistAssistant
{
    public partial class ZalvovelDialogWindow : ZalvovelWindow
    {
        public ZalvovelDialogWindow()
        {
            InitializeComponent();
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag is copied to the window so that ShowModal can read it after the
            // dialog closes.
            Tag = (sender as FrameworkElement).Tag;
            DialogResult = true;
        }

        public MessageBoxResult ShowModal()
        {
            var value = ShowDialog();
            // Closing without a button click leaves DialogResult unset or false, so it maps to
            // Cancel.
            if (!value.HasValue || value.Value == false)
                return MessageBoxResult.Cancel;
            return (MessageBoxResult)Tag;
        }
    }
}
