/*
 * Runs a modal message dialog whose buttons carry a MessageBoxResult in their Tag. A click copies
 * that Tag to the window and ends the dialog with true, and ShowModal maps the outcome to a
 * MessageBoxResult. ShowModal calls SetToolWindows with false before the dialog and true after.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneRia.Layout;
using DraneRia.Utils;

namespace DraneRia.Forms
{
    public partial class ZalvovelDialogWindow
    {
        /// <summary>
        /// When null, toggling the checkbox changes nothing.
        /// </summary>
        public QueryAgainData AgainData;

        public ZalvovelDialogWindow()
        {
            InitializeComponent();
        }
        private void AgainClick(object sender, RoutedEventArgs e)
        {
            if (AgainData != null)
            {
                bool flag = (sender as CheckBox).IsChecked.GetValueOrDefault();
                foreach (Button child in ButtonsPanel.Children)
                {
                    // Example: if Default holds only Yes, checking the box leaves just the Yes
                    // button enabled; unchecking enables all of them.
                    child.IsEnabled = !flag || AgainData.Default.Contains((MessageBoxResult)child.Tag);
                }
            }
        }
        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            Tag = (e.Source as FrameworkElement).Tag;
            DialogResult = true;
        }
        public MessageBoxResult ShowModal()
        {
            if (AppManager.Instance != null)
                AppManager.Instance.SetToolWindows(false, true);
            bool? dialogResult = ShowDialog();
            if (AppManager.Instance != null)
                AppManager.Instance.SetToolWindows(true, true);
            // A dialog closed without a button click yields Cancel.
            if (!dialogResult.HasValue || !dialogResult.Value)
                return MessageBoxResult.Cancel;
            return (MessageBoxResult)Tag;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.C)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+C with either Ctrl key copies the message text.
                    Clipboard.SetText(MessageBlock.Text);
                    return;
                }
            }
        }
    }
}
