/*
 * View model for the login window. It lists the stored master user names plus a trailing 'New
 * Master User' entry, tracks which entry is selected, and forwards login, auto-login and add-user
 * requests to AppManager.Instance. Selecting the add entry switches IsNewUser on, and switching
 * IsNewUser off clears the selection. Each request method sets IsBusy before calling AppManager
 * and clears it in the completion callback before invoking the caller's postAction, so overlapping
 * requests are dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.ComponentModel;

namespace WorklistAssistant
{
    /// <summary>
    /// One entry of the name list. IsAddItem marks the extra entry that opens the new-user form
    /// instead of naming a stored user.
    /// </summary>
    public class LoginItem
    {
        public string Text { get; set; }
        public bool IsAddItem { get; set; }
    }

    public class LoginModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        private bool _isNewUser;
        private bool _isRemember;

        /// <summary>
        /// Backing field of Current. IsNewUser writes it directly to clear the selection without
        /// going back through the Current setter.
        /// </summary>
        public LoginItem _current;
        public LoginModel()
        {
            Items = new ObservableCollection<LoginItem>();

            var masterUsers = ConfigManager.GetMasterUsers();
            foreach (var userName in masterUsers)
            {
                // Blank names from configuration are skipped so they never appear as selectable
                // entries.
                if (string.IsNullOrEmpty(userName) == false)
                {
                    Items.Add(new LoginItem() { Text = userName, IsAddItem = false });
                }
            }
            // The add entry is appended after every stored name, so it is present even when no
            // master users are configured.
            Items.Add(new LoginItem() { IsAddItem = true, Text = "New Master User" });
        }

        public ObservableCollection<LoginItem> Items { get; private set; }

        /// <summary>
        /// The name box of a new master user.
        /// </summary>
        public string UserName { get; set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        public bool IsNewUser
        {
            get { return _isNewUser; }
            set
            {
                if (_isNewUser != value)
                {
                    _isNewUser = value;
                    // Leaving new-user mode clears the selection so the add entry no longer
                    // appears selected; Current is announced before IsNewUser.
                    if (_isNewUser == false)
                    {
                        _current = null;
                        OnPropertyChanged("Current");
                    }

                    OnPropertyChanged("IsNewUser");
                }
            }
        }

        public bool IsRemember
        {
            get { return _isRemember; }
            set
            {
                if (_isRemember != value)
                {
                    _isRemember = value;
                    OnPropertyChanged("IsRemember");
                }
            }
        }

        public LoginItem Current
        {
            get { return _current; }
            set
            {
                if (_current != value)
                {
                    // IsNewUser is updated before _current is assigned because turning it off
                    // nulls _current, and doing it afterwards would wipe the new selection.
                    // Example: moving from the add entry to a stored name sets IsNewUser false,
                    // which clears _current, and then the stored name is assigned.
                    IsNewUser = value != null && value.IsAddItem;
                    _current = value;
                    OnPropertyChanged("Current");
                }
            }
        }

        // Master user authentication.
        public void Login(string userName, string password, Action<bool, string> postAction)
        {
            if (_isBusy == true)
            {
                return;
            }

            IsBusy = true;

            AppManager.Instance.Login(userName, password, _isRemember, (success, msg) =>
            {
                IsBusy = false;

                if (postAction != null)
                {
                    postAction(success, msg);
                }
            });
        }

        // Master user authentication.
        public void TryAutoLogin(Action<bool, string> postAction)
        {
            string autoString = ConfigManager.AutoLoginString;
            // Nothing happens, and postAction is not called, when a request is pending or no
            // auto-login string is stored.
            if (_isBusy == false && string.IsNullOrEmpty(autoString) == false)
            {
                IsBusy = true;
                AppManager.Instance.AutoLogin(autoString, (success, msg) =>
                {
                    IsBusy = false;

                    if (postAction != null)
                    {
                        postAction(success, msg);
                    }
                });
            }
        }

        public void AddMasterUser(string userName, string password, Action<bool, string> postAction)
        {
            if (IsBusy == true)
            {
                return;
            }

            IsBusy = true;

            AppManager.Instance.AddMaster(userName, password, (success, msg) =>
            {
                IsBusy = false;

                if (postAction != null)
                {
                    // On failure, a null or empty message is replaced with a fixed duplicate-name
                    // text. Successful results and non-empty failure messages pass through
                    // unchanged.
                    postAction(success, success == true ? msg : string.IsNullOrEmpty(msg) == true ? "User Name already exists" : msg);
                }
            });
        }
      
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
