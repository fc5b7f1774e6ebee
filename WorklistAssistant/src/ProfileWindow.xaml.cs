/*
 * Code-behind for the profile dialog. It binds an EditProfileModel, checks that a new name, the
 * old password and a confirmed new password are all filled in, and then asks the model to edit the
 * master user. A null or empty message in the result closes the dialog with DialogResult true, and
 * any other message is shown in ErrorPanel.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WorklistAssistant
{ 
    /// <summary>
    /// Interaction logic for ProfileWindow.xaml
    /// </summary>
    public partial class ProfileWindow
    {
        private EditProfileModel _editProfileModel;

        public ProfileWindow()
        {
            InitializeComponent();

            _editProfileModel = new EditProfileModel();
            DataContext = _editProfileModel;
        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void ConfirmButtonClick(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first failure, focusing the box that needs
            // input.
            string newName = NameNewBox.Text.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                ShowError("Please fill out User Name");
                NameNewBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(PasswordOldBox.Password))
            {
                ShowError("Please fill out Old Master Password");
                PasswordOldBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(PasswordNewBox.Password))
            {
                ShowError("Please fill out New Master Password");
                PasswordNewBox.Focus();
                return;
            }

            // Only the new password is compared with its confirmation.
            if (PasswordNewBox.Password != PasswordConfirmBox.Password)
            {
                ShowError("Confirmation of New Master Password is wrong");
                PasswordNewBox.Focus();
                PasswordNewBox.SelectAll();
                return;
            }

            ErrorPanel.Visibility = Visibility.Collapsed;

            _editProfileModel.EditMasterUser(PasswordOldBox.Password, newName, PasswordNewBox.Password, (msg) =>
            {
                if (string.IsNullOrEmpty(msg) == true)
                {
                   DialogResult = true;
                   return;
                }

                ShowError(msg);
                NameNewBox.Focus();
                NameNewBox.SelectAll();
            });
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            // Cancel closes the dialog with DialogResult false without touching the model.
            DialogResult = false;
        }

        private void ProfileWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Selects any prefilled name so that typing replaces it.
            NameNewBox.SelectAll();
            NameNewBox.Focus();
        }
    }
}
