/*
 * Download progress for one encounter: the current state plus counts of total, ready and failed
 * files.
 */
namespace DraneRia.DataAccess
{
    public class EncounterStateInfo
    {
        public int EncounterId;
        public bool HistoryReports;
        public DownloadState State;
        public int FilesTotal;
        public int FilesReady;
        public int FilesFail;
    }
}
