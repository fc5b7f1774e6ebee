/*
 * Password-change window used during login. The static Change method fills the fields, shows the
 * window modally, and returns a LoginResult only when the window closes with true. ChangeClick
 * disables the inputs and starts an asynchronous login carrying the new password. FinishLogin
 * moves to the UI thread and either initializes Crypto and closes, or restores the form with the
 * service message. The _busy flag blocks repeated submissions and refuses closing while a request
 * is pending. PasswordCheck recolours six requirement labels as the passwords are edited.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DraneRia.DataAccess;

namespace DraneRia.Forms
{
    public partial class ChangePassword
    {
        /// <summary>
        /// Set by ChangeClick and cleared by FinishLogin; read by ChangeClick and FormClosing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Filled lazily on the first PasswordCheck call, together with _brushTextForeground.
        /// </summary>
        private System.Windows.Media.Brush _brushLightBorder;
        private System.Windows.Media.Brush _brushTextForeground;

        public ChangePassword()
        {
            InitializeComponent();
            // Runs the check once with empty fields. All six bits are then set, so every label
            // starts in the unmet colour.
            PasswordCheck(null, null);
        }

        public static LoginResult Change(string login, string password, string error)
        {
            var dlg = new ChangePassword();

            dlg.SetError(error);
            dlg.CurrentLogin.Text = login;
            dlg.CurrentPassword.Password = password;

            (string.IsNullOrEmpty(password) ? dlg.CurrentPassword : dlg.NewPassword).Focus();
            (string.IsNullOrEmpty(password) ? dlg.CurrentPassword : dlg.NewPassword).SelectAll();

            // A null or false dialog result gives null. LoginResult is assigned only by
            // FinishLogin on success.
            return !dlg.ShowDialog().GetValueOrDefault() ? null : dlg.LoginResult;
        }

        public LoginResult LoginResult { get; set; }

        private void SetError(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                ErrorText.Text = error;
                ErrorPanel.Visibility = Visibility.Visible;
            }
            else
                ErrorPanel.Visibility = Visibility.Collapsed;
        }

        private void FinishLogin(bool autoLogin, AuthenticateResult data)
        {
            // Cleared on the thread that calls back, before the UI work is queued.
            _busy = false;

            // The completion may arrive off the UI thread, so all control updates are marshalled
            // through the dispatcher.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Success needs a result with a user while the window is still visible; any other
                // outcome restores the editable form.
                if (data != null && data.User != null && Visibility == Visibility.Visible)
                {
                    // The login's file key reads the local store, as after a plain login.
                    Crypto.Instance.Init(data.Key, data.Prefix);
                    LoginResult = new LoginResult
                    {
                        UserData = data.User,
                        ClientConfiguration = data.ClientConfiguration
                    };
                    // Setting DialogResult closes the modal window, and Change then returns
                    // LoginResult.
                    DialogResult = true;
                }
                else
                {
                    CurrentLogin.IsEnabled = true;
                    CurrentPassword.IsEnabled = true;
                    NewPassword.IsEnabled = true;
                    ConfirmPassword.IsEnabled = true;
                    LoginProgress.IsActive = false;

                    // Brings back the buttons that ChangeClick hid. Focus goes to the new-password
                    // box only when the service rejected the new password.
                    LoginButtons.Visibility = Visibility.Visible;
                    // A null result means no response arrived, so a fixed message replaces the
                    // service text.
                    ErrorText.Text = data != null ? data.ServiceMessage : "Zalvovel service is not available";
                    ErrorPanel.Visibility = Visibility.Visible;

                    (data != null && data.LoginError == LoginError.NewPasswordNotAccepted ? NewPassword : CurrentPassword).Focus();
                    (data != null && data.LoginError == LoginError.NewPasswordNotAccepted ? NewPassword : CurrentPassword).SelectAll();
                }
            }));
        }

        private void ChangeClick(object sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                _busy = true;

                CurrentLogin.IsEnabled = false;
                CurrentPassword.IsEnabled = false;
                NewPassword.IsEnabled = false;
                ConfirmPassword.IsEnabled = false;

                ErrorPanel.Visibility = Visibility.Collapsed;
                LoginButtons.Visibility = Visibility.Hidden;
                LoginProgress.IsActive = true;

                // GetLoginString combines the new password and its confirmation into the argument
                // sent with the login. FinishLogin is the completion callback.
                StudyProviderAsync.Login(null, CurrentLogin.Text.Trim(), CurrentPassword.Password,
                    StudyProviderAsync.GetLoginString(NewPassword.Password, ConfirmPassword.Password), null, false, false, FinishLogin);
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void PasswordCheck(object sender, RoutedEventArgs e)
        {
            int i = 0;

            if (_brushLightBorder == null)
            {
                // Theme resources are looked up once; if a key is missing, gray and white are
                // used.
                _brushLightBorder = TryFindResource("LightBorder") as Brush ?? Brushes.Gray;
                _brushTextForeground = TryFindResource("Text.Foreground") as Brush ?? Brushes.White;
            }

            var pas = NewPassword.Password;
            var pas2 = ConfirmPassword.Password;

            // Each set bit marks an unmet rule: 1 means the new password is empty or equals the
            // current one, 2 means it is empty or differs from the confirmation, 4 means it is
            // shorter than 8 characters, and 8, 16 and 32 mean it lacks a lowercase letter, an
            // uppercase letter or a digit. For example, a confirmed "abcdefgh" that differs from
            // the current password gives 16|32 = 48.
            i = (((!string.IsNullOrEmpty(pas) && pas != CurrentPassword.Password) ? 0 : 1) |
                ((!string.IsNullOrEmpty(pas) && pas == pas2) ? 0 : 2) |
                ((pas.Length >= 8) ? 0 : 4) |
                (new Regex("[a-z]").IsMatch(pas) ? 0 : 8) |
                (new Regex("[A-Z]").IsMatch(pas) ? 0 : 16) |
                (new Regex("[0-9]").IsMatch(pas) ? 0 : 32));

            // Label N follows bit 2^(N-1). A met rule gets LightBorder and an unmet one gets the
            // text foreground.
            CheckLabel1.Foreground = ((i & 1) == 0) ? _brushLightBorder : _brushTextForeground;
            CheckLabel2.Foreground = ((i & 2) == 0) ? _brushLightBorder : _brushTextForeground;
            CheckLabel3.Foreground = ((i & 4) == 0) ? _brushLightBorder : _brushTextForeground;
            CheckLabel4.Foreground = ((i & 8) == 0) ? _brushLightBorder : _brushTextForeground;
            CheckLabel5.Foreground = ((i & 16) == 0) ? _brushLightBorder : _brushTextForeground;
            CheckLabel6.Foreground = ((i & 32) == 0) ? _brushLightBorder : _brushTextForeground;
        }

        private void FormClosing(object sender, CancelEventArgs e)
        {
            // Closing is refused while a change request is outstanding.
            e.Cancel = _busy;
        }
    }
}
