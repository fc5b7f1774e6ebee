/*
 * Selectable id and name pair that raises a change event when its selection flag flips.
 */
using System;
using System.ComponentModel;

namespace DraneRia.ViewModels
{
    public class SelectedItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared name constant that holds a non-printing character after the visible text.
        /// </summary>
        public const string EmptyName = "<empty>\u0001";

        public SelectedItem(long id, string name)
        {
            // Id and Name are fixed on construction; only IsSelected can change later.
            Id = id;
            Name = name;
        }

        public long Id { get; private set; }
        public string Name { get; private set; }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // Raises a change event only on an actual change, so setting the same value again
                // triggers no binding updates.
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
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
