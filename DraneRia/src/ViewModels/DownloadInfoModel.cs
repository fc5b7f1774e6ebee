using System.ComponentModel;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// Download state of one encounter in the provider's local cache, updated by the worklist
    /// polling of StudyProviderAsync (GetEncounterStatuses).
    /// </summary>
    public class DownloadInfoModel : INotifyPropertyChanged
    {
        public DownloadInfoModel(int encounterId, DownloadState state, bool historyReports, bool relevantOnly)
        {
            EncounterId = encounterId;
            State = state;
            HistoryReports = historyReports;
            RelevantOnly = relevantOnly;
        }

        public int EncounterId { get; private set; }

        /// <summary>
        /// The reports of the encounter's history are downloaded with it.
        /// </summary>
        public bool HistoryReports { get; private set; }

        /// <summary>
        /// Only the relevant history is asked for when the statuses are polled.
        /// </summary>
        public bool RelevantOnly { get; private set; }

        public DownloadState State { get; private set; }
        public int FilesTotal { get; private set; }
        public int FilesReady { get; private set; }

        /// <summary>
        /// "12/40" while downloading, empty otherwise.
        /// </summary>
        public string ProgressText
        {
            get { return State == DownloadState.Downloading && FilesTotal > 0 ? FilesReady + "/" + FilesTotal : string.Empty; }
        }

        public DownloadEncounter ToDownloadEncounter()
        {
            return new DownloadEncounter { Id = EncounterId, HistoryReports = HistoryReports };
        }

        public void SetState(DownloadState state)
        {
            SetFileInfo(state, FilesTotal, FilesReady);
        }

        public void SetFileInfo(DownloadState state, int filesTotal, int filesReady)
        {
            if (State == state && FilesTotal == filesTotal && FilesReady == filesReady)
                return;
            State = state;
            FilesTotal = filesTotal;
            FilesReady = filesReady;
            OnPropertyChanged("State");
            OnPropertyChanged("ProgressText");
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
