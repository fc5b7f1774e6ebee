/*
 * Code-behind for the login dialog. It binds a LoginModel as DataContext, validates the text
 * boxes, and routes login, auto-login and add-user results through FinishLogin or an inline
 * callback. A successful login closes the dialog with DialogResult true, and failures show their
 * message in ErrorPanel. After a new master user is added, it leaves new-user mode and logs in
 * straight away with the same name and password.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WorklistAssistant
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow
    {
        private LoginModel _loginModel;

        public LoginWindow()
        {
            InitializeComponent();

            _loginModel = new LoginModel();
            DataContext = _loginModel;
        }

        private void LoginButtonClick(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only name just refocuses the box without showing an error.
            string name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                NameBox.Focus();
                return;
            }

            ErrorPanel.Visibility = Visibility.Collapsed;

            AppManager.LogInfo("btnLogin clicked...");

            _loginModel.Login(name, PasswordBox.Password, FinishLogin);

        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void FinishLogin(bool success, string msg)
        {
            // Success closes the dialog only while the window is visible. In every other case,
            // including a failed login, msg is shown and the password is selected for retyping.
            if (success == true && Visibility == Visibility.Visible)
            {
                DialogResult = true;
                return;
            }

            ShowError(msg);

            PasswordBox.Focus();
            PasswordBox.SelectAll();
        }

        private void ConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            string name = NameNewBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ShowError("Please fill out User Name");
                NameNewBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(PasswordNewBox.Password))
            {
                ShowError("Please fill out Master Password");
                PasswordNewBox.Focus();
                return;
            }

            if (PasswordNewBox.Password != PasswordConfirmBox.Password)
            {
                ShowError("Confirmation of Master Password is wrong");
                PasswordNewBox.Focus();
                PasswordNewBox.SelectAll();
                return;
            }

            ErrorPanel.Visibility = Visibility.Collapsed;

            _loginModel.AddMasterUser(name, PasswordNewBox.Password, (success, msg) => 
            {
                if (success == true)
                {
                    // New-user mode is left before logging in, which also clears the selected list
                    // entry.
                    _loginModel.IsNewUser = false;

                    // login directly
                    NameBox.Text = name;
                    // The login boxes are filled with the credentials just used, so they already
                    // hold them if this login fails and the user retries.
                    PasswordBox.Password = PasswordNewBox.Password;

                    _loginModel.Login(name, PasswordNewBox.Password, FinishLogin);
                    return;
                }

                ShowError(msg);
                NameNewBox.Focus();
                NameNewBox.SelectAll();
            });

        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
            _loginModel.IsNewUser = false;
            NameBox.Focus(); 
        }

        private void NameSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loginModel.IsNewUser == true)
            {
                ErrorPanel.Visibility = Visibility.Collapsed;

                NameNewBox.Clear();
                NameNewBox.Focus();
            }
        }

        /// <summary>
        /// Prefills the last user's name and focuses the password, or focuses the name box when
        /// none is stored. It then attempts an auto-login, which does nothing if no auto-login
        /// string exists.
        /// </summary>
        private void ZalvovelWindowLoaded(object sender, RoutedEventArgs e)
        {
            string userName = ConfigManager.GetLastUser();

            if (string.IsNullOrEmpty(userName) == true)
            {
                NameBox.Focus();
            }
            else
            {
                NameBox.Text = userName;
                PasswordBox.Focus();
            }

            _loginModel.TryAutoLogin(FinishLogin);
        }

      
    }
}
