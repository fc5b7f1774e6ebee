/*
 * Requests and replies about an encounter's files and download progress. FileSpec describes one
 * file by type, status and owning encounter, FilesData groups files with a checksum, and the
 * statuses response returns EncounterDownloadState records along with a free-space flag.
 */
namespace ObnoRa.Client.Classes
{
    public class StatusesRequest
    {
        public DownloadEncounter[] Encounters;
        public bool RelevantOnly;
    }

    public class GetEncounterFilesRequest
    {
        public int EncounterId;
        public bool HistoryReports;
    }

    public class FileSpec
    {
        /// <summary>
        /// Id is a long, unlike the int ids elsewhere.
        /// </summary>
        public long Id;
        public int ClientId;
        public FileType FileType;
        public System.DateTime CreateDate;
        public DownloadStatus DownloadStatus;
        public string FileExt;
        public string SaveFileName;
        public int FileEncounterId;
        public int[] ProcedureIds;
        public bool IsDocument;
        public DocumentStatus SignStatus;
        public System.DateTime? StatusTime;
        public Staff Radiologist;
    }

    public class FilesData
    {
        public FileSpec[] Files;
        public long FileCheckSum;
    }

    public class GetEncounterStatusesResponse
    {
        public EncounterDownloadState[] States;
        public bool ReachedFreeSpaceLimit;
    }
}
