/*
 * View model for the profile-editing window. It holds a UserName value and an IsBusy flag, and
 * each raises PropertyChanged only when its value actually changes. A master-user edit is
 * forwarded to AppManager.Instance.EditMaster. EditMasterUser sets IsBusy before that call and
 * clears it in the completion callback, so a second request made while one is pending is dropped.
 * The caller's postAction then receives the message string.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;

namespace WorklistAssistant
{
    public class EditProfileModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        private string _userName;

        public EditProfileModel()
        {
        }

        /// <summary>
        /// The name box of the window (AppManager fills it with the master's name).
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    OnPropertyChanged("UserName");
                }
            }
        }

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

        public void EditMasterUser(string oldPwd, string newName, string newPwd, Action<string> postAction)
        {
            // A request made while another is pending returns without calling postAction, so the
            // caller gets no callback for it.
            if (IsBusy == true)
            {
                return;
            }

            IsBusy = true;

            AppManager.Instance.EditMaster(oldPwd, newName, newPwd, (msg) => 
            {
                IsBusy = false;
                if (postAction != null)
                {
                    postAction(msg);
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
