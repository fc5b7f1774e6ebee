/*
 * Wraps one encounter note for display, exposing its date, note text and author name, and tracking
 * a deleting flag that raises a change event when it flips.
 */
using System;
using System.ComponentModel;

namespace DraneRia.ViewModels
{
    public class EncounterNoteModel : INotifyPropertyChanged
    {
        public EncounterNoteModel(DraneRia.DataAccess.EncounterNote data)
        {
            Data = data;
        }

        public DraneRia.DataAccess.EncounterNote Data { get; private set; }

        private bool _isDeleting = false;
        public bool IsDeleting 
        {
            get { return _isDeleting; }
            // Raises a change event only on an actual change, so setting the same value again does
            // nothing.
            set { if(_isDeleting != value) { _isDeleting = value; OnPropertyChanged("IsDeleting"); } }
        }

        public DateTime Date { get { return Data.Date; } }

        /// <summary>
        /// Returns an empty string when the note has no staff member, so bindings never receive
        /// null.
        /// </summary>
        public string StaffName { get { return Data.Staff == null ? "" : Data.Staff.FullName; } }

        public string Note { get { return Data.Note; } }
        
        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
