using System.ComponentModel;

namespace DraneRia.Layout
{
    /// <summary>
    /// A click tool with an on/off state (reference lines, sync view, quadrant zoom). Applying it on
    /// a tile flips the state with that tile as the base; a checked menu or button sets IsChecked
    /// directly, with no base tile.
    /// </summary>
    public abstract class ToggleTool : ClickTool, INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                    CheckedChanged();
                }
            }
        }

        /// <summary>
        /// The tile the toggle was applied on, while CheckedChanged runs; else null.
        /// </summary>
        public TileItem BaseTileItem { get; private set; }

        public override void Apply(TileItem tileItem)
        {
            BaseTileItem = tileItem;
            try
            {
                IsChecked = !IsChecked;
            }
            finally
            {
                BaseTileItem = null;
            }
        }

        protected virtual void CheckedChanged()
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
