/*
 * Read-only view of one ReadingInfo entry under a WorklistItemModel. It passes the stat, urgent
 * and regular counts through, and derives a display name and id from the entry's team, treating a
 * null team as the user's own list.
 */
using System.Windows.Controls;
using System.ComponentModel;

namespace WorklistAssistant
{
    public class SubItemModel : INotifyPropertyChanged
    {
        private ReadingInfo _data;

        public SubItemModel(ReadingInfo data, WorklistItemModel parent)
        {
            _data = data;

            Parent = parent; 
        }

        public WorklistItemModel Parent { get; private set; }

        public bool IsShared
        {
            get { return _data.Team != null; }
        }

        public int CountStat
        {
            get { return _data.CountStat; }
        }

        public int CountUrgent
        {
            get { return _data.CountUrgent; }
        }

        public int CountRegular
        {
            get { return _data.CountRegular; }
        }

        public string Name
        {
            // Example: no team gives 'My Worklist', and a team with id 7 and no name gives
            // 'Reading Team 7'; otherwise the team's name is used.
            get { return IsShared == false ? "My Worklist" : string.IsNullOrEmpty(_data.Team.Name) == false ? _data.Team.Name : "Reading Team " + _data.Team.Id;}
        }

        public int Id
        {
            // The personal list always reports id 0.
            get { return IsShared == false ? 0 : _data.Team.Id; }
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
