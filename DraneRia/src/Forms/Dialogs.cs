/*
 * Shows themed modal message boxes that take the same button and icon options as the standard WPF
 * MessageBox. Show first looks for a remembered answer under the "Questions" section, keyed by
 * QueryAgainData.Key, and returns it without showing anything. Otherwise it brings the owner
 * forward and has InitDialog build the window. InitDialog picks the icon style, reveals the "ask
 * again" checkbox and adds buttons through AddButton, which tags each button with its result.
 * After the dialog closes, a ticked checkbox stores the answer for later calls.
 */
namespace DraneRia.Forms
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Utils;
    using Layout;
    using Zalvovel.Theme.Controls;
    using Images;

    public class QueryAgainData
    {
        /// <summary>
        /// Entry name under the "Questions" section, used both to read and to store the remembered
        /// answer.
        /// </summary>
        public string Key;
        public MessageBoxResult[] Default;
    }

    public static class MessageDialogs
    {
        /// <summary>
        /// Maps an icon to the suffix of a "PathMsg…" style resource; any icon not listed here,
        /// such as None, hides the icon area.
        /// </summary>
        private static readonly Dictionary<int, string> _icons = new Dictionary<int, string>
        {
            { (int)MessageBoxImage.Error, "Error" },
            { (int)MessageBoxImage.Question, "Question" },
            { (int)MessageBoxImage.Warning, "Warning" },
            { (int)MessageBoxImage.Information, "Information" }
        };

        /// <summary>
        /// Buttons appear in the order of calls. Only non-negative results get the enum name as
        /// caption, because negative values mark custom buttons whose caption the caller sets on
        /// the returned button.
        /// </summary>
        private static Button AddButton(Style style, ZalvovelDialogWindow window, MessageBoxResult result)
        {
            Button button = new Button { Tag = result, Style = style };
            if ((int)result >= 0)
                button.Content = result.ToString("G");
            window.ButtonsPanel.Children.Add(button);
            return button;
        }

        private static ZalvovelDialogWindow InitDialog(Window owner, string messageBoxText, string caption,
             MessageBoxButton button, string[] customButtons, MessageBoxImage icon, QueryAgainData againData)
        {
            ZalvovelDialogWindow dlg = new ZalvovelDialogWindow { AgainData = againData };
            dlg.Owner = owner;
            dlg.MessageBlock.Text = messageBoxText;
            if (_icons.TryGetValue((int)icon, out string resName))
                dlg.MessageIcon.Style = (Style)dlg.FindResource("PathMsg" + resName);
            else
                dlg.MessageIcon.Visibility = Visibility.Collapsed;
            if (againData != null)
                dlg.AgainCheckBox.Visibility = Visibility.Visible;

            Style style = (Style)dlg.FindResource("DialogButtonStyle");
            dlg.Title = caption;
            Button defaultButton = null;
            // Custom button i returns result -1 - i, so the first returns -1 and the third returns
            // -3. This branch sets no default or cancel button.
            if (customButtons != null && customButtons.Length > 0)
            {
                for (int i = 0; i < customButtons.Length; i++)
                    AddButton(style, dlg, (MessageBoxResult)(-1 - i)).Content = customButtons[i];
            }
            else
            {
                // In each case the last button added becomes the cancel button. For OK it is also
                // the default, so Enter and Escape both answer OK.
                switch (button)
                {
                    case MessageBoxButton.OK:
                        defaultButton = AddButton(style, dlg, MessageBoxResult.OK);
                        defaultButton.IsDefault = true;
                        break;
                    case MessageBoxButton.OKCancel:
                        AddButton(style, dlg, MessageBoxResult.OK);
                        defaultButton = AddButton(style, dlg, MessageBoxResult.Cancel);
                        break;
                    case MessageBoxButton.YesNo:
                        AddButton(style, dlg, MessageBoxResult.Yes);
                        defaultButton = AddButton(style, dlg, MessageBoxResult.No);
                        break;
                    case MessageBoxButton.YesNoCancel:
                        AddButton(style, dlg, MessageBoxResult.Yes);
                        AddButton(style, dlg, MessageBoxResult.No);
                        defaultButton = AddButton(style, dlg, MessageBoxResult.Cancel);
                        break;
                }
            }
            if (defaultButton != null)
            {
                // IsCancel makes Escape click this button, and Focus gives it the first keyboard
                // focus.
                defaultButton.IsCancel = true;
                defaultButton.Focus();
            }
            return dlg;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption,
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, QueryAgainData againData = null)
        {
            if (againData != null)
            {
                // An unset entry reads as 0, which is MessageBoxResult.None and means that nothing
                // is remembered.
                MessageBoxResult saved = (MessageBoxResult)WorkareaConfigManager.ReadPrivateInt("Questions", againData.Key, 0);
                if (saved != MessageBoxResult.None)
                    return saved;
            }

            if (owner is ZalvovelWindow window)
                Win32.SetForegroundWindow(window.Handle);
            ZalvovelDialogWindow dlg = InitDialog(owner, messageBoxText, caption, button, null, icon, againData);
            MessageBoxResult result = dlg.ShowModal();
            if (againData != null)
            {
                // Cancel is never remembered, so the question comes back. A ticked Yes (6) is
                // stored as "6", and later calls return Yes at once.
                if (dlg.AgainCheckBox.IsChecked == true && result != MessageBoxResult.Cancel)
                    WorkareaConfigManager.SavePrivateString("Questions", againData.Key, ((int)result).ToString());
            }
            return result;
        }

        /// <summary>
        /// Custom-button overload with no remembering. A caller gets the index back as -1 -
        /// (int)result, so -2 means the second button. A null or empty list falls back to a single
        /// OK button.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption,
            string[] buttons, MessageBoxImage icon)
        {
            if (owner is ZalvovelWindow window)
                Win32.SetForegroundWindow(window.Handle);
            ZalvovelDialogWindow dlg = InitDialog(owner, messageBoxText, caption, MessageBoxButton.OK, buttons, icon, null);
            return dlg.ShowModal();
        }
    }
}
