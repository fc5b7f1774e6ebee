/*
 * View model for the main window. It wraps the logged-in master UserData, builds one
 * WorklistItemModel per worklist user with a non-empty name, and coordinates adding, editing,
 * removing, applying and cancelling those entries through AppManager.Instance. IsEditing works as
 * an edit lock: NewList refuses to add another entry while it is set, and apply or cancel clears
 * it. Confirmations and errors are shown through MessageDialogs owned by the main window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace WorklistAssistant
{
    public class MainModel : INotifyPropertyChanged
    {
        private bool _isEditing;

        public MainModel(UserData user)
        {
            MasterUser = user;

            Users = new ObservableCollection<WorklistItemModel>();

            foreach (var user2 in MasterUser.Users)
            {
                if (string.IsNullOrEmpty(user2.UserName) == false)
                {
                    Users.Add(new WorklistItemModel(user2));
                }
            }   
        }

        public string Title
        {
            // Example: a master named admin gives 'Worklist Assistant - admin'; with no master,
            // only 'Worklist Assistant' remains.
            get { return "Worklist Assistant" + (MasterUser != null ? " - " + MasterUser.UserName : ""); }
        }

        public UserData MasterUser { get; private set;}

        public ObservableCollection<WorklistItemModel> Users { get; private set; }

        public void UpdateUser(string userName, string authString)
        {
            MasterUser.UserName = userName;
            MasterUser.AuthString = authString;

            // Only Title depends on the master name, so only it is announced.
            OnPropertyChanged("Title");
        }

        public bool IsEditing
        {
            get { return _isEditing; }
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        public void NewList()
        {
            if (IsEditing == true)
            {
                return;
            }
            
            IsEditing = true;

            // Adds an empty entry for the user to fill in. IsEditing stays set until
            // ApplyWorklistUser or CancelWorklistUser clears it.
            Users.Add(new WorklistItemModel());
        }

        public void EditWorklistUser(WorklistItemModel item)
        {
            var result = MessageDialogs.Show(AppManager.Instance.MainWindow, "Are you sure you want to edit " + item.Name + "?", "Confirm", 
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                IsEditing = true;
                item.Edit();
            }
        }

        public void RemoveWorklistUser(WorklistItemModel item)
        {
            var result = MessageDialogs.Show(AppManager.Instance.MainWindow, "Are you sure you want to remove " + item.Name + "?", "Confirm", 
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // IsSaving stays set until the delete callback returns. The entry leaves Users
                // only on success; otherwise it remains and an error dialog shows s.
                item.IsSaving = true;

                AppManager.Instance.DeleteWorklistUser(item.Data.Id, (success, s) => 
                {
                    item.IsSaving = false;

                    if (success == true)
                    {
                        Users.Remove(item);
                        return;
                    }

                    MessageDialogs.Show(AppManager.Instance.MainWindow, s, "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Hand);

                });
                
            }
        }

        public void ApplyWorklistUser(WorklistItemModel item, string userName, string password)
        {
            // The lock is released before the save so the UI leaves edit mode. A failed save sets
            // it again so the user can correct the entry.
            IsEditing = false;

            item.IsSaving = true;

            // A new entry is sent with id 0 instead of its Data.Id.
            AppManager.Instance.SetWorklistUser(item.IsNew ? 0 : item.Data.Id, userName, password, (user, s) => 
            {
                item.IsSaving = false;

                if (user != null)
                {
                    item.Apply(user);
                    return;
                }

                // A null message on failure is shown as a duplicate-name error.
                MessageDialogs.Show(AppManager.Instance.MainWindow, s == null ? userName + " already exists." : s, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Hand);

                IsEditing = true;
                
            });
        }

        public void CancelWorklistUser(WorklistItemModel item)
        {
            IsEditing = false;

            // Cancelling a new entry discards it entirely, while an existing entry is asked to
            // revert through Cancel.
            if (item.IsNew == true)
            {
                Users.Remove(item);
            }
            else
            {
                item.Cancel();
            }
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
