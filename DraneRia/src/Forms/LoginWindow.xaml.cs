/*
 * Shows a modal sign-in dialog and holds the LoginData container. LoginClick validates the login,
 * marks the window busy, chooses a typed or remembered second-factor code and calls
 * StudyProviderAsync.Login with FinishLogin as the callback. FinishLogin moves back to the UI
 * thread, clears busy, then either accepts the user and closes the dialog, reveals the code panel,
 * hands an expired password to ChangePassword, or shows an error. The _busy flag ties these
 * together by blocking repeat clicks and window closing while a request is outstanding. ShowLogin
 * returns a result only when a success path sets DialogResult to true.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using DraneRia.DataAccess;
using DraneRia.Layout;

namespace DraneRia.Forms
{
    public class LoginData
    {
        public UserData UserData;
        public LoginExpiredData ExpiredData;
        public NameValueCollection Parameters;
    }
}

namespace DraneRia.Forms
{
    using System;
    using System.ComponentModel;
    using System.Windows.Threading;
    using Zalvovel.Theme.Controls;

    /// <summary>
    /// Signs the user in through the local provider (StudyProviderAsync.Login). A second factor is
    /// asked for when the provider needs it (and its remember key kept per user), an expired
    /// password is changed in ChangePassword, and on success the file key of the login is given
    /// to Crypto so the local store can be read.
    /// </summary>
    public partial class LoginWindow : ZalvovelWindow
    {
        /// <summary>
        /// True from the moment a request is sent until FinishLogin runs; LoginClick and
        /// FormClosing both check it.
        /// </summary>
        private bool _busy;

        public LoginWindow()
        {
            InitializeComponent();
        }

        public LoginResult LoginResult { get; private set; }

        /// <summary>
        /// Returns null when the login is cancelled.
        /// </summary>
        public static LoginResult ShowLogin(string error)
        {
            var dlg = new LoginWindow();
            dlg.SetError(error);
            dlg.UserLogin.Focus();
            // Cancel, or closing the window when not busy, leaves DialogResult false, so the
            // caller gets null.
            return dlg.ShowDialog() == true ? dlg.LoginResult : null;
        }

        private void SetError(string error)
        {
            ErrorText.Text = error;
            ErrorPanel.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            LoginPanel.IsEnabled = !busy;
            CodePanel.IsEnabled = !busy;
            // Hidden rather than Collapsed keeps the buttons' layout space, so the window does not
            // jump while the progress indicator shows.
            LoginButtons.Visibility = busy ? Visibility.Hidden : Visibility.Visible;
            LoginProgress.IsActive = busy;
        }

        private void LoginClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            var login = UserLogin.Text.Trim();
            if (string.IsNullOrEmpty(login))
            {
                SetError("Enter the login.");
                return;
            }
            SetError(null);
            SetBusy(true);
            // Without a typed code, a remembered key of this user stands for the second factor.
            var code = CodePanel.Visibility == Visibility.Visible ? AuthCode.Text.Trim() :
                WorkareaConfigManager.ReadPrivateString("Settings", StudyProviderAsync.Get2FAKey(login), null);
            // The final false argument is the autoLogin flag that FinishLogin receives back; the
            // remember flag comes from the checkbox.
            StudyProviderAsync.Login(null, login, UserPassword.Password, null, code, RememberCode.IsChecked == true, false, FinishLogin);
        }

        private void FinishLogin(bool autoLogin, AuthenticateResult data)
        {
            // The provider's callback thread is not assumed, so all UI work is marshalled onto the
            // dispatcher.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Busy is cleared before any branch, so inputs are re-enabled even when
                // ChangePassword opens its own dialog.
                SetBusy(false);
                if (data == null)
                {
                    SetError("Zalvovel service is not available");
                    return;
                }
                // The login box was disabled while busy, so this is the same login that was
                // submitted.
                var login = UserLogin.Text.Trim();
                if (data.User != null)
                {
                    // A new remember key is saved only when the provider returns one; otherwise
                    // the stored key is left as it is.
                    if (!string.IsNullOrEmpty(data.TwoFARememberKey))
                        WorkareaConfigManager.SaveDefaultString("Settings", StudyProviderAsync.Get2FAKey(login), data.TwoFARememberKey);
                    // Crypto is initialised before the dialog closes, so the local store is
                    // readable as soon as ShowLogin returns.
                    Crypto.Instance.Init(data.Key, data.Prefix);
                    LoginResult = new LoginResult
                    {
                        UserData = data.User,
                        ClientConfiguration = data.ClientConfiguration
                    };
                    DialogResult = true;
                    return;
                }
                switch (data.LoginError)
                {
                    case LoginError.NeedAuthCode:
                        // Once the code panel is visible, the next LoginClick sends the typed code
                        // instead of the remembered key.
                        CodePanel.Visibility = Visibility.Visible;
                        SetError(string.IsNullOrEmpty(data.ServiceMessage) ? "Enter the authentication code." : data.ServiceMessage);
                        AuthCode.Focus();
                        break;
                    case LoginError.PasswordExpired:
                        var result = ChangePassword.Change(login, UserPassword.Password, data.ServiceMessage);
                        // A null result from ChangePassword leaves this dialog open with no new
                        // error message.
                        if (result != null)
                        {
                            LoginResult = result;
                            DialogResult = true;
                        }
                        break;
                    default:
                        SetError(string.IsNullOrEmpty(data.ServiceMessage) ? "Login failed." : data.ServiceMessage);
                        UserPassword.Focus();
                        UserPassword.SelectAll();
                        break;
                }
            }));
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = _busy;
        }
    }
}
