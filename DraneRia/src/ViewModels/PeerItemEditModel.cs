/*
 * Edit buffer for one peer review: it copies the score and comment text from a
 * RadiologyPeerItemModel on construction and lets a form change these copies with change
 * notifications. The copies are not written back to Data.
 */
using System;
using System.ComponentModel;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    public class PeerItemEditModel:INotifyPropertyChanged
    {
        private PeerScore _score;
        private string _payload;

        public PeerItemEditModel(RadiologyPeerItemModel data)
        {
            // The values are copied, so editing and then cancelling leaves the peer item as it
            // was; callers read Score and Payload to apply the edits.
            Data = data;
            _score = data.Score;
            _payload = data.Payload;
        }
        
        public RadiologyPeerItemModel Data { get; private set; }

        public string ProcedureName
        {
            get
            {
                // Procedure title and modality code joined by a space.
                return Data.Procedure.Title + " " + Data.Procedure.Modality.Code;
            }
        }

        public PeerScore Score
        {
            get
            {
                return _score;
            }
            set
            {
                if (_score != value)
                {
                    _score = value;
                    OnPropertyChanged("Score");
                }
            }
        }

        public string Payload
        {
            get
            {
                return _payload;
            }
            set
            {
                if (_payload != value)
                {
                    _payload = value;
                    OnPropertyChanged("Payload");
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
