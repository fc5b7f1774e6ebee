/*
 * View model for one account row, holding the editing state that the list binds to. Edit, Cancel
 * and Apply move the row in and out of edit mode; Apply also swaps in the saved account and clears
 * IsNew. IsEditing and IsSaving raise PropertyChanged only when their value actually changes,
 * while Data and Name are announced only from Apply.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WorklistAssistant
{
    /// <summary>
    /// One radiologist account in the main list, with its worklists as sub-items. A new row (made by
    /// the parameterless constructor) has no Data and starts in edit mode.
    /// </summary>
    public class WorklistItemModel : INotifyPropertyChanged
    {
        private bool _isEditing;
        private bool _isSaving;

        public WorklistItemModel()
        {
            IsNew = true;
            // Set on the field rather than the property, because nothing can be listening yet
            // during construction.
            _isEditing = true;
            Items = new ObservableCollection<SubItemModel>();
        }

        public WorklistItemModel(RadUser data)
        {
            Data = data;
            Items = new ObservableCollection<SubItemModel>();
        }

        public RadUser Data { get; private set; }

        public string Name
        {
            // A new row has no account yet, so it shows an empty name instead of failing on null.
            get { return Data != null ? Data.UserName : string.Empty; }
        }

        public bool IsNew { get; private set; }

        public ObservableCollection<SubItemModel> Items { get; private set; }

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

        public bool IsSaving
        {
            get { return _isSaving; }
            set
            {
                if (_isSaving != value)
                {
                    _isSaving = value;
                    OnPropertyChanged("IsSaving");
                }
            }
        }

        public void Edit()
        {
            IsEditing = true;
        }

        /// <summary>
        /// Only leaves edit mode and leaves Data untouched, so a new row stays IsNew with no Data.
        /// </summary>
        public void Cancel()
        {
            IsEditing = false;
        }

        /// <summary>
        /// Takes the account as the server saved it and leaves edit mode.
        /// </summary>
        public void Apply(RadUser user)
        {
            Data = user;
            IsNew = false;
            IsEditing = false;
            // Data and Name have no notifying setters, so their change is announced here; IsNew is
            // not announced.
            OnPropertyChanged("Data");
            OnPropertyChanged("Name");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so that a handler removed between the check and the call cannot
            // leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
