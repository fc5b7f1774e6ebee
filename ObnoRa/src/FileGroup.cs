/*
 * Tracks the files of one encounter for download, keeping them in Encounter.FilesData, which every
 * member reads and SetFileList replaces. Files are sorted by type, then by creation date. A
 * refreshed list can be merged so that unchanged entries keep their existing objects. CheckFiles
 * sends Ready files whose saved copy fails the check, and all Failed files, back to Queued.
 * GetFileStatusesCount and IsFinished then read the per-file statuses.
 */
using System.Linq;
using ObnoRa.Client.Classes;

namespace ObnoRa.Source
{
    public class FileGroup
    {
        public bool Redownload = false;
        public bool GetHistoryReports;
        public Encounter Encounter;
        public FileGroup(Encounter encounter, bool getHistoryReports)
        {
            Encounter = encounter;
            GetHistoryReports = getHistoryReports;
            if (encounter.FilesData != null && encounter.FilesData.Files != null)
            {
                SetFileList(encounter.FilesData);
            }
        }

        /// <summary>
        /// Lower values sort first: Original 0, Report 1, Video 2, Image 3, Audio 4, and any other
        /// type 100. So an Original always comes before a Report, whatever their dates.
        /// </summary>
        private int getFileTypeOrder(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Report:
                    return 1;
                case FileType.Video:
                    return 2;
                case FileType.Image:
                    return 3;                
                case FileType.Audio:
                    return 4;
                case FileType.Original:
                    return 0;                
                default:
                    return 100;
            }
        }
        public void SetFileList(FilesData filesData, bool replaceFiles = false)
        {
            // A null list resets the encounter to an empty file array with checksum 0.
            if (filesData == null)
            {
                Encounter.FilesData = new FilesData { Files = new FileSpec[0], FileCheckSum = 0 };
                return;
            }

            var oldFilesData = Encounter.FilesData;
            // Each incoming file reuses the old FileSpec object, along with its DownloadStatus and
            // other fields, when Id, IsDocument and CreateDate match. Documents must also match
            // StatusTime, SignStatus and radiologist Id, with a missing radiologist compared as
            // -1. Old entries not in the new list are dropped.
            if (oldFilesData != null && replaceFiles)
            {
                var newFiles = new System.Collections.Generic.List<FileSpec>();
                foreach (var fileSpec in filesData.Files.OrderBy(t => getFileTypeOrder(t.FileType)).ThenBy(t => t.CreateDate))
                {
                    var old = oldFilesData.Files.FirstOrDefault(t => t.Id == fileSpec.Id &&
                        t.IsDocument == fileSpec.IsDocument &&
                        t.CreateDate == fileSpec.CreateDate &&
                        (!t.IsDocument ||
                        (t.StatusTime == fileSpec.StatusTime &&
                        t.SignStatus == fileSpec.SignStatus &&
                        (t.Radiologist?.Id ?? -1) == (fileSpec.Radiologist?.Id ?? -1))));
                    newFiles.Add(old ?? fileSpec);
                }

                Encounter.FilesData = new FilesData
                {
                    Files = newFiles.ToArray(),
                    FileCheckSum = filesData.FileCheckSum
                };
            }
            else
            {
                Encounter.FilesData = new FilesData
                {
                    Files = filesData.Files.OrderBy(t => getFileTypeOrder(t.FileType)).ThenBy(t => t.CreateDate).ToArray(),
                    FileCheckSum = filesData.FileCheckSum
                };
            }
        }

        /// <summary>
        /// current is matched against this group to decide whether a group with files still queued
        /// counts as Processing.
        /// </summary>
        public EncounterDownloadState GetFileStatusesCount(FileGroup current)
        {
            var failedCount = 0;
            var processingCount = 0;
            var readyCount = 0;
            var state = DownloadState.Queued;
            var fileData = Encounter.FilesData;
            if (fileData != null)
            {
                foreach (var fileSpec in fileData.Files)
                {
                    switch (fileSpec.DownloadStatus)
                    {
                        case DownloadStatus.Failed: failedCount += 1; break;
                        case DownloadStatus.Queued: processingCount += 1; break;
                        case DownloadStatus.Ready: readyCount += 1; break;
                    }
                }
            }

            // With nothing queued, the state is Failed only when some files failed and none are
            // ready. For example, 2 failed and 1 ready gives Ready, and an empty list also gives
            // Ready.
            if (fileData != null && processingCount == 0)
            {
                state = failedCount > 0 && readyCount == 0 ? DownloadState.Failed : DownloadState.Ready;
            }
            else if (current != null && current.Encounter.Id == Encounter.Id && current.GetHistoryReports == GetHistoryReports)
            {
                state = DownloadState.Processing;
            }

            // FilesTotal is -1 when there is no file data. It counts only the Failed, Queued and
            // Ready files, so files with other statuses are left out.
            var dr = new EncounterDownloadState
            {
                Id = Encounter.EncounterData.Id,
                HistoryReports = GetHistoryReports,
                State = state,
                FilesFail = failedCount,
                FilesReady = readyCount,
                FilesTotal = fileData == null ? -1 : (failedCount + readyCount + processingCount)
            };
            return dr;
        }

        public void CheckFiles()
        {
            var fileData = Encounter.FilesData;
            if (fileData != null)
            {
                foreach (var fileSpec in fileData.Files)
                {
                    // Ready files whose saved file fails Crypto.Instance.CheckFile go back to
                    // Queued, so a later pass downloads them again.
                    if (fileSpec.DownloadStatus == DownloadStatus.Ready)
                    {
                        if (!Crypto.Instance.CheckFile(fileSpec.SaveFileName))
                            fileSpec.DownloadStatus = DownloadStatus.Queued;
                    }
                    else if (fileSpec.DownloadStatus == DownloadStatus.Failed)
                    {
                        fileSpec.DownloadStatus = DownloadStatus.Queued;
                    }
                }
            }
        }

        public bool IsFinished
        {
            get
            {
                var fileData = Encounter.FilesData;
                // True when no file is Queued, so an empty list counts as finished, while missing
                // FilesData does not.
                return fileData == null ? false : fileData.Files.All(t => t.DownloadStatus != DownloadStatus.Queued);
            }
        }

    }
}
