using System;
using System.ComponentModel;
using DraneRia.DataAccess;
using DraneRia.Utils;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// A report waiting for signature, as a tab of the To Sign preview.
    /// </summary>
    public class TypedReportModel : INotifyPropertyChanged
    {
        public TypedReportModel(TypedReport data)
        {
            Data = data;
            SetDefaults();
        }

        public TypedReport Data { get; private set; }

        private string _textData;
        /// <summary>
        /// The report text shown in the preview (HTML of a typed report turned into text).
        /// </summary>
        public string TextData
        {
            get { return _textData; }
            set { _textData = value; OnPropertyChanged("TextData"); }
        }

        private string _description;
        /// <summary>
        /// Tab title: kind of report, its status and the date.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; OnPropertyChanged("Description"); }
        }

        private bool _isSigning;
        public bool IsSigning
        {
            get { return _isSigning; }
            set { _isSigning = value; OnPropertyChanged("IsSigning"); OnPropertyChanged("IsEnableSign"); }
        }

        /// <summary>
        /// Only reports still waiting for signature can be signed, one request at a time.
        /// </summary>
        public bool IsEnableSign
        {
            get { return !_isSigning && Data.Status == DocumentStatus.ToSign; }
        }

        public void SetDefaults()
        {
            Description = (Data.IsTyped ? "Typed" : "Dictated") + " - " + Data.Status.GetDescription()
                + " " + (Data.StatusTime ?? Data.CreateDate).ToString("dd-MMM-yyyy HH:mm");
        }

        public void UpdateStatus(DocumentStatus status, DateTime? statusTime, Staff radiologist)
        {
            Data.Status = status;
            Data.StatusTime = statusTime;
            Data.Radiologist = radiologist;
            SetDefaults();
            OnPropertyChanged("IsEnableSign");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
