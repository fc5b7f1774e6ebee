/*
 * Runs a modal dialog that turns two-factor authentication on or off for the current user. Set2FA
 * picks the mode from the opposite of MainViewerModel.Enable2FA, and SetKind inserts the matching
 * frame resource and looks up its text boxes. When enabling, a new secret key is generated and
 * drawn as a QR path. ApplyClick sends the whitespace-stripped code to StudyProviderAsync.Set2FA,
 * whose callback FinishAction either closes the dialog with success or restores the inputs and
 * shows the error. The _busy flag blocks repeat submissions and window closing while a request is
 * pending.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text;
using Zalvovel.DB.Common;
using Zalvovel.Utils;
using Zalvovel.Theme.Controls;
using DraneRia.Layout;
using DraneRia.Utils;

namespace DraneRia.Forms
{
    public partial class User2FA : ZalvovelWindow
    {
        /// <summary>
        /// Filled by SetKind from the inserted frame; SecretKey and SecretQR stay null in disable
        /// mode, which is why ApplyClick reads SecretKey only when _enabling is true.
        /// </summary>
        TextBox CheckCode;
        TextBox SecretKey;
        Path SecretQR;
        bool _enabling;
        bool _busy = false;

        public User2FA()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a true dialog result reports the change, flips Enable2FA and saves a null value
        /// under the user's 2FA settings key; SetToolWindows is called with false before showing
        /// and with true afterwards on both outcomes.
        /// </summary>
        public static void Set2FA()
        {
            var dlg = new User2FA();
            dlg.Owner = AppManager.Instance.LastActiveWorkspace;
            dlg.SetError(null);
            dlg.SetKind(!AppManager.Instance.MainViewerModel.Enable2FA);

            AppManager.Instance.SetToolWindows(false, true);

            if (dlg.ShowDialog()==true)
            {
                // The message is built before the flag is flipped, so a currently true Enable2FA
                // reports "disabled".
                MessageDialogs.Show((Application.Current as App).ActiveWindow, $"Two-Factor Authentication has been {(AppManager.Instance.MainViewerModel.Enable2FA ? "disabled" : "enabled")}.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                AppManager.Instance.MainViewerModel.Enable2FA = !AppManager.Instance.MainViewerModel.Enable2FA;
                WorkareaConfigManager.SaveDefaultString("Settings", StudyProviderAsync.Get2FAKey((Application.Current as App).User.UserName), null);
            }

            AppManager.Instance.SetToolWindows(true, true);
        }

        void SetKind(bool enabling)
        {
            _enabling = enabling;
            if (_enabling)
            {
                Caption.Text = "Enable Two-Factor Authentication";
                // The frame resource goes into row 1, column 0 of ContentGrid, and FindLogicalNode
                // searches only inside it, so the named controls must exist in that frame.
                var frame = (Grid)FindResource("EnableFrame");
                Grid.SetColumn(frame,0);
                Grid.SetRow(frame, 1);
                ContentGrid.Children.Add(frame);
                CheckCode = (TextBox)LogicalTreeHelper.FindLogicalNode(frame, "CheckCode");
                SecretKey = (TextBox)LogicalTreeHelper.FindLogicalNode(frame, "SecretKey");
                SecretQR = (Path)LogicalTreeHelper.FindLogicalNode(frame, "SecretQR");

                // Key and QR code are produced here so both are shown before any code is entered.
                GenerateSecretKey(null,null);
            }
            else
            {
                Caption.Text = "Disable Two-Factor Authentication";
                var frame = (Grid)FindResource("DisableFrame");
                Grid.SetColumn(frame, 0);
                Grid.SetRow(frame, 1);
                ContentGrid.Children.Add(frame);
                CheckCode = (TextBox)LogicalTreeHelper.FindLogicalNode(frame, "CheckCode");
            }
            
            FocusManager.SetFocusedElement(this, CheckCode);

        }

        void SetError(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                ErrorText.Text = error;
                ErrorPanel.Visibility = Visibility.Visible;
            }
            else
                ErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Callback given to StudyProviderAsync.Set2FA; a null or empty error counts as success.
        /// </summary>
        void FinishAction(string error)
        {
            // Cleared before the dispatched work so that setting DialogResult is not refused by
            // FormClosing, which cancels while _busy is true.
            _busy = false;
            // UI changes go through the window's Dispatcher, since WPF controls may only be
            // touched on their own thread.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    DialogResult = true;
                }
                else
                {
                    CheckCode.IsEnabled = true;
                    LoginProgress.IsActive = false;
                    LoginButtons.Visibility = Visibility.Visible;
                    ErrorText.Text = error;
                    ErrorPanel.Visibility = Visibility.Visible;
                    CheckCode.Focus();
                    CheckCode.SelectAll();
                }
            }));
        }

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                // All whitespace is removed, so "123 456" is sent as "123456"; an empty result
                // just refocuses the box without a request.
                var check = System.Text.RegularExpressions.Regex.Replace(CheckCode.Text, @"\s+", "");
                if (string.IsNullOrEmpty(check))
                {
                    CheckCode.Focus();
                    return;
                }
                // Set before the request so further clicks and closing are ignored until
                // FinishAction runs.
                _busy = true;
                CheckCode.IsEnabled = false;
                ErrorPanel.Visibility = Visibility.Collapsed;
                LoginButtons.Visibility = Visibility.Hidden;
                LoginProgress.IsActive = true;
                // Disable mode sends a null key along with the code.
                StudyProviderAsync.Set2FA(_enabling ? SecretKey.Text : null, check, FinishAction);
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }


        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Keeps the dialog open while a request is running, including on Cancel.
            e.Cancel = _busy;
        }

        /// <summary>
        /// Builds an otpauth TOTP URI and draws its QR matrix as one path geometry of 3-unit
        /// modules.
        /// </summary>
        private void InitQRCodeData(string key, string label, string issurer)
        {
            var url = $@"otpauth://totp/{Uri.EscapeUriString(label)}?secret={key}&issuer={Uri.EscapeUriString(issurer)}";
            var qr = QREncoder.encode(url, ErrorCorrectionLevel.L);
            var sb = new StringBuilder();
            int scale = 3; int minx = -1; int y0 = -1;
            for (int i = 0; i < qr.Matrix.Height; i++)
            {
                for (int j = 0; j < qr.Matrix.Width; j++)
                {
                    // Each horizontal run of dark modules becomes one rectangle; with minx 2 and
                    // y0 0, a 4-module run at column 5, row 1 gives "M9 3v3h12v-3z".
                    if (qr.Matrix[j, i] > 0)
                    {
                        // Offsets come from the first dark module found, so coordinates start near
                        // 0.
                        if (y0 < 0) y0 = i;
                        if (minx < 0) minx = j;
                        sb.Append("M" + ((j - minx) * scale).ToString() + " " + ((i - y0) * scale).ToString() + "v" + scale.ToString());
                        // This loop moves j past the run, and the outer j++ then skips the light
                        // module that ended it.
                        int j0 = j; for (j++; j < qr.Matrix.Width && qr.Matrix[j, i] > 0; j++) ;
                        sb.Append("h" + (scale * (j - j0)).ToString() + "v-" + scale.ToString() + "z");
                    }
                }
            }
            SecretQR.Width = 3 * qr.Matrix.Width; SecretQR.Height = 3 * qr.Matrix.Height;
            SecretQR.Data = System.Windows.Media.Geometry.Parse(sb.ToString());
        }

        /// <summary>
        /// Has an event-handler signature and is also called from SetKind with null arguments; each
        /// call replaces the key and redraws the QR code.
        /// </summary>
        private void GenerateSecretKey(object sender, RoutedEventArgs e)
        {
            var key = TwoFactorAuth.GenerateSecretKey();
            this.SecretKey.Text = key;
         
            // The user name serves as both URI label and issuer.
            InitQRCodeData(key, (Application.Current as App).User.UserName, (Application.Current as App).User.UserName);
        }

    }
}
