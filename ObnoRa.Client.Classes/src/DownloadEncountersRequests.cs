/*
 * A batch of encounters, each given by Id with its own HistoryReports flag.
 */
namespace ObnoRa.Client.Classes
{
    public class DownloadEncounter
    {
        public int Id;
        public bool HistoryReports;
    }

    public class DownloadEncountersRequest
    {
        public DownloadEncounter[] Items;
    }
}
