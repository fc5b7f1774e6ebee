using System.ComponentModel;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// A row of one of the work lists (worklist, to sign, search, peer, archive): selection, the
    /// list it belongs to and its download progress.
    /// </summary>
    public class ListItemModel : INotifyPropertyChanged
    {
        public RadiologyItemKind Kind { get; set; }

        public DownloadInfoModel DownloadInfo { get; protected set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
