/*
 * Wraps one procedure for selection in the encounter view. It keeps its own selected and locked
 * flags and formats display text from the procedure's title, modality and reading physician. Every
 * change of selection raises a plugin ChangeProcedureStatus event before the property-change
 * notification.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.PluginInterface;

namespace DraneRia.ViewModels
{
    public class EncounterProcedureModel : INotifyPropertyChanged
    {
        public EncounterProcedureModel(Procedure procedure)
        {
            Data = procedure;
            // The lock flag is copied once; afterwards IsLocked and Data.IsLocked change
            // independently of each other.
            _isLocked = Data.IsLocked;
        }

        public Procedure Data { get; private set; }

        private bool _isSelected;
        public bool IsSelected 
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // The plugin event is raised before the change notification and carries no
                    // argument, so listeners must read the new state themselves.
                    PluginInstance.Event(PluginAction.ChangeProcedureStatus, null);
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public String Modality
        {
            get
            {
                return Data.Modality.Code;
            }
        }

        public String Service
        {
            get
            {
                return Data.Title;
            }
        }

        public String Name
        {
            get
            {
                // Title and modality code joined by a space, for example "Chest CT".
                return Data.Title + " " + Data.Modality.Code;
            }
        }

        public String Info
        {
            get
            {
                // Adds the reading physician's name in parentheses when one is assigned, otherwise
                // just Name.
                return (Data.ReadingPhysician != null) ? Name + " (" + Data.ReadingPhysician.FullName + ")" : Name;
            }
        }


        private Boolean _isLocked = false;
        public Boolean IsLocked
        {
            get
            {
                return _isLocked;
            }
            set
            {
                if (_isLocked != value)
                {
                    _isLocked = value;
                    OnPropertyChanged("IsLocked");
                }
            }
        }

        public Boolean CanChangeStatus
        {
            get
            {
                // True only when a reading physician is assigned and its id equals the signed-in
                // user's staff id. This requires Application.Current to be the App type.
                return Data.ReadingPhysician != null && Data.ReadingPhysician.Id == (Application.Current as App).User.StaffId;
            }
        }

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
