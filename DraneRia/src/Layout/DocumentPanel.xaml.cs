/*
 * Holds the visibility and enabled flags of a document toolbar panel, derived from one image
 * series and published through property-change notifications for binding. Init is the one place
 * that computes the flags. IsEnableSign, IsEnableAddendum and Description have private setters, so
 * only Init changes them, while Visible, IsEnableEdit and IsSigning can also be set from outside.
 * Each setter raises PropertyChanged only when the value actually changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DraneRia.DataAccess;
using DraneRia.ViewModels;


namespace DraneRia.Layout
{
    public class DocumentPanelModel : INotifyPropertyChanged
    {
        private bool _visible;
        private bool _isEnableSign;
        private bool _isEnableAddendum;
        private bool _isEnableEdit;
        private bool _isSigning;
        private string _description;

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }
        public bool IsEnableSign
        {
            get { return _isEnableSign; }
            private set
            {
                if (_isEnableSign != value)
                {
                    _isEnableSign = value;
                    OnPropertyChanged("IsEnableSign");
                }
            }
        }
        public bool IsEnableAddendum
        {
            get { return _isEnableAddendum; }
            private set
            {
                if (_isEnableAddendum != value)
                {
                    _isEnableAddendum = value;
                    OnPropertyChanged("IsEnableAddendum");
                }
            }
        }
        public bool IsEnableEdit
        {
            get { return _isEnableEdit; }
            set
            {
                if (_isEnableEdit != value)
                {
                    _isEnableEdit = value;
                    OnPropertyChanged("IsEnableEdit");
                }
            }
        }

        /// <summary>
        /// Recomputes every flag from the series. Visible is assigned first because the next three
        /// lines read the backing field _visible, not the series. Since &amp;&amp; binds tighter
        /// than ||, Visible is true whenever AddendumRequest is null; otherwise it is true only for
        /// a non-historical DicomPresentation series, so a historical series with an addendum
        /// request is hidden.
        /// </summary>
        public void Init(ImageSeriesModel series)
        {
            Visible = series.IsHistorical == false && series.SeriesType == ImageSeriesType.DicomPresentation || (series.AddendumRequest == null);
            IsEnableEdit = _visible && series.IsDocument && (series.IsLocked == false || series.SeriesType == ImageSeriesType.DicomPresentation);
            // Signing needs an unlocked series whose document is still a Draft, whereas editing
            // also allows a locked series when it is a DicomPresentation.
            IsEnableSign = _visible && series.IsLocked == false && (series.DocumentStatus == DocumentStatus.Draft );
            IsEnableAddendum = _visible && series.IsHistorical == false && series.IsDocument && series.SeriesType != ImageSeriesType.DicomPresentation && WorkareaConfigManager.AddendumVisibility == Visibility.Visible;

            // A hidden panel shows an empty description rather than the status text.
            Description = _visible ? series.DocumentStatusString : "";
        }
        public bool IsSigning
        {
            get { return _isSigning; }
            set
            {
                if (_isSigning != value)
                {
                    _isSigning = value;
                    OnPropertyChanged("IsSigning");
                }
            }
        }
        public string Description
        {
            get { return _description; }
            private set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first keeps a subscriber that is removed between the null check
            // and the call from causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

  
}
