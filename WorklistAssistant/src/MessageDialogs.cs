/*
 * Creates ZalvovelDialogWindow instances that behave like a MessageBox. InitDialog fills in the
 * message text and a system icon, sets the title, and adds one styled button per result of the
 * chosen button set. Show brings a ZalvovelWindow owner to the front and returns the result of the
 * modal dialog. CreateDialogWindow instead returns the window unshown, after inserting an extra
 * Grid taken from the window's resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Threading;

namespace WorklistAssistant
{
    /// <summary>
    /// Builds ZalvovelDialogWindow dialogs from the same arguments as MessageBox.Show.
    /// </summary>
    public static class MessageDialogs
    {
        /// <summary>
        /// Each button carries its MessageBoxResult both as Tag and as displayed Content, so its
        /// caption is the enum name, for example Yes or Cancel. Buttons appear in the order they
        /// are added.
        /// </summary>
        private static Button AddButton(Style style, StackPanel panel, MessageBoxResult result)
        {
            Button button = new Button()
            {
                Tag = result,
                Content = result,
                Style = style,
            };
            panel.Children.Add(button);

            return button;
        }

        private static ZalvovelDialogWindow InitDialog(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            ZalvovelDialogWindow win = new ZalvovelDialogWindow()
            {
                Owner = owner,
            };

            // A null, empty or whitespace message hides the whole message panel, so no icon is
            // shown either.
            if (string.IsNullOrWhiteSpace(messageBoxText) == true)
            {
                win.MessagePanel.Visibility = Visibility.Collapsed;
            }
            else 
            {
                win.MessageBlock.Text = messageBoxText;

                System.Drawing.Icon iconImage = null;

                // Hand and Stop share the value of Error, Exclamation shares Warning, and Asterisk
                // shares Information, so each alias lands in one of these cases. Any value not
                // listed leaves the icon null.
                switch (icon)
                {
                    case MessageBoxImage.None:
                        iconImage = null;
                        break;
                    case MessageBoxImage.Error: //MessageBoxImage.Hand MessageBoxImage.Stop
                        iconImage = System.Drawing.SystemIcons.Error;
                        break;
                    case MessageBoxImage.Question:
                        iconImage = System.Drawing.SystemIcons.Question;
                        break;
                    case MessageBoxImage.Warning: // MessageBoxImage.Exclamation
                        iconImage = System.Drawing.SystemIcons.Warning;
                        break;
                    case MessageBoxImage.Information: // MessageBoxImage.Asterisk
                        iconImage = System.Drawing.SystemIcons.Information;
                        break;
                }

                if (iconImage != null)
                {
                    // The image is sized to the icon's pixel size before the HIcon is converted
                    // into a WPF BitmapSource.
                    win.MessageImage.Width = iconImage.Width;
                    win.MessageImage.Height = iconImage.Height;

                    BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(iconImage.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    win.MessageImage.Source = source;
                }
                else
                {
                    // Hidden rather than Collapsed keeps the icon's space in the layout.
                    win.MessageImage.Visibility = Visibility.Hidden;
                }
            }

            // FindResource throws if DialogButtonStyle is not found in the window's resource
            // lookup.
            Style style = (Style)win.FindResource("DialogButtonStyle");

            win.Title = caption;

            switch (button)
            {
                case MessageBoxButton.OK:
                    {
                        var btn = AddButton(style, win.ButtonsPanel, MessageBoxResult.OK);
                        // A lone OK button is both default and cancel, so Enter and Escape both
                        // press it. The other sets mark only their last button as cancel and none
                        // as default.
                        btn.IsDefault = true;
                        btn.IsCancel = true;
                    }
                    
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton(style,win.ButtonsPanel, MessageBoxResult.OK);
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.Cancel).IsCancel = true;
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.Yes);
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.No).IsCancel = true;
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.Yes);
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.No);
                    AddButton(style, win.ButtonsPanel, MessageBoxResult.Cancel).IsCancel = true;
                    break;
            }

            return win;
        }

        public static ZalvovelDialogWindow CreateDialogWindow(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, string elementResource)
        {
            ZalvovelDialogWindow win = InitDialog(owner, messageBoxText, caption, button, icon);

            // The resource stored under elementResource is cast to Grid and placed at column 0,
            // row 1 of MessageGrid.
            var grid = (Grid)win.FindResource(elementResource);
            if (grid != null)
            {
                Grid.SetColumn(grid, 0);
                Grid.SetRow(grid, 1);
                win.MessageGrid.Children.Add(grid);
            }

            return win;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            // Only a ZalvovelWindow owner exposes Handle, so other owners are not brought to the
            // foreground.
            if (owner is Zalvovel.Theme.Controls.ZalvovelWindow win)
            {
                Win32.SetForegroundWindow(win.Handle);
            }

            ZalvovelDialogWindow dialog = InitDialog(owner, messageBoxText, caption, button, icon);
            // The value returned by ShowModal is passed straight back to the caller as the chosen
            // result.
            return dialog.ShowModal();
        }
    }

   
}
