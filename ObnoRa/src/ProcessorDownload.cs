/*
 * Downloads the files of encounter file groups to disk, under a root / client id / encounter id
 * folder layout, using a pool of worker threads. It keeps two lists: a worklist, and an ordered
 * download list that is always served first. A main thread picks one unfinished group, fetches its
 * file list if needed, fills a shared queue and wakes every worker through its own start event. It
 * then waits on the finish events until the workers have drained the queue. A shared stop event
 * cancels the running pass, and the public list-editing methods set it through RestartDownload so
 * that the main thread chooses again. A low-priority cleaner thread deletes old folders and, when
 * free disk space runs low, deletes the oldest folders and sets a flag that pauses downloading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoRa.Source
{
    using ObnoRa.Client.Classes;

    public class ProcessorDownload
    {
        /// <summary>
        /// Root folder of the cache; GetStoragePath builds paths under it as
        /// root/clientId/encounterId/fileName, and the cleaners walk it in the same two levels.
        /// </summary>
        private readonly string _workPath;
        /// <summary>
        /// Number of worker threads; it sizes _queueFinish, _queueTreads and _startEvents, and is
        /// fixed for the life of the object.
        /// </summary>
        private readonly int _downloadThreadCount;
        /// <summary>
        /// Maximum tries per file in DownloadFile; a value of zero or less makes DownloadFile
        /// return false without trying.
        /// </summary>
        private readonly int _downloadAttemptCount;
        /// <summary>
        /// Encounter folders whose last write time is older than this many days are deleted by
        /// DeleteOldFiles.
        /// </summary>
        private readonly int _keepDays;
        /// <summary>
        /// Free-space floor in MB; below it the cleaner deletes folders and pauses downloading.
        /// </summary>
        private readonly int _minFreeSpaceMb;
        /// <summary>
        /// Serializes the exists-then-create folder check, because several workers can build paths
        /// in the same encounter folder at once.
        /// </summary>
        private readonly object _createDirLock = new object();
        /// <summary>
        /// Lets only one worker at a time call DicomSourceFile.GetTrimmedRect.
        /// </summary>
        private readonly object _trimLock = new object();
        /// <summary>
        /// Guards both group lists. Writers are the public list-editing methods; readers are
        /// MainThreadProc, the status queries and the cleaner's in-use checks.
        /// </summary>
        private readonly ReaderWriterLockSlim _listLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Groups from the worklist, keyed by encounter id plus the GetHistoryReports flag, so one
        /// encounter can have two groups.
        /// </summary>
        private readonly List<FileGroup> _filesWorklist = new List<FileGroup>();
        /// <summary>
        /// Explicitly requested groups, in priority order; MainThreadProc takes the first
        /// unfinished one here before looking at the worklist.
        /// </summary>
        private readonly List<FileGroup> _filesDownload = new List<FileGroup>();
        /// <summary>
        /// Set by each UpdateWorklistGroups call. It lets MainThreadProc turn Error files back into
        /// DontDownload once, when nothing else is pending.
        /// </summary>
        private bool _canRetryFails;

        /// <summary>
        /// True while the cleaner finds free space under the floor; MainThreadProc then waits
        /// instead of downloading.
        /// </summary>
        public bool ReachedFreeSpaceLimit => _freeSpaceLimit;

        /// <summary>
        /// Extensions that DownloadThreadProc strips from the target path, so that the unpacked
        /// content lands under the bare name.
        /// </summary>
        private readonly string[] _compressedExt = new string[]{".bz2", ".zip"};

        /// <summary>
        /// One per worker, set when that worker is idle. They start set so that a WaitAll made
        /// before any pass returns at once; MainThreadProc resets them before each pass.
        /// </summary>
        private readonly ManualResetEvent[] _queueFinish;
        private readonly Thread[] _queueTreads;
        /// <summary>
        /// Files of the group in progress. Workers take from the front under _queueLock, and
        /// MainThreadProc clears what is left after each pass.
        /// </summary>
        private readonly List<FileSpec> _queueDownload;
        private readonly object _queueLock;

        /// <summary>
        /// Group the main thread is working on, or null between passes. It is volatile because
        /// other threads read it to decide whether to call RestartDownload.
        /// </summary>
        private volatile FileGroup _currentDownload;
        /// <summary>
        /// Run flag polled by every loop; Start sets it and Stop clears it.
        /// </summary>
        private bool _isThreadWorking;
        /// <summary>
        /// Manual-reset, so once set it stays set until MainThreadProc resets it at the top of its
        /// loop. Workers and DownloadFile see cancellation by polling WaitOne(0).
        /// </summary>
        private readonly ManualResetEvent _stopEvent;
        // One per worker and auto-reset: a worker that comes back to its wait late still sees the
        // start of the next pass (one shared event, reset by the first worker done, left it waiting
        // and MainThreadProc waiting for it).
        private readonly AutoResetEvent[] _startEvents;
        private Thread _mainThread;
        /// <summary>
        /// Wakes the cleaner before its 60-second wait ends; it is set by RestartDownload while
        /// paused and by Stop.
        /// </summary>
        private readonly AutoResetEvent _cleanerEvent;
        private Thread _cleanerThread;
        /// <summary>
        /// Written only by CleanerThreadProc. A change in its value is announced through
        /// _stopEvent.
        /// </summary>
        private bool _freeSpaceLimit;

        /// <summary>
        /// The free space of the drive (mount) holding the directory, as kernel32's
        /// GetDiskFreeSpaceEx gives it, from DriveInfo so that it runs off Windows too.
        /// </summary>
        static bool GetDiskFreeSpaceEx(string lpDirectoryName,
            out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes)
        {
            var path = Path.GetFullPath(lpDirectoryName);
            // Takes the longest ready drive name that prefixes the full path, so a nested mount
            // wins over the root. For example, "/data/cache" matches both "/" and "/data", and
            // "/data" is chosen.
            var drive = DriveInfo.GetDrives().Where(d => d.IsReady && path.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length).FirstOrDefault();
            // With no matching drive, all three outputs are zero and the result is false, which
            // CleanerThreadProc reads as "not short of space".
            lpFreeBytesAvailable = drive == null ? 0 : (ulong)drive.AvailableFreeSpace;
            lpTotalNumberOfBytes = drive == null ? 0 : (ulong)drive.TotalSize;
            lpTotalNumberOfFreeBytes = drive == null ? 0 : (ulong)drive.TotalFreeSpace;
            return drive != null;
        }

        /// <summary>
        /// Reads every setting once from ConfigManager; no threads are created here, because Start
        /// does that.
        /// </summary>
        public ProcessorDownload()
        {
            _workPath = ConfigManager.StoreFilesPath;
            _downloadThreadCount = ConfigManager.DownloadThreadCount;
            _downloadAttemptCount = ConfigManager.DownloadAttemptCount;
            _keepDays = ConfigManager.StoreFilesDays;
            _minFreeSpaceMb = ConfigManager.MinFreeSpaceMb;

            _queueFinish = new ManualResetEvent[_downloadThreadCount];
            _queueDownload = new List<FileSpec>();
            _queueLock = new object();
            _queueTreads = new Thread[_downloadThreadCount];

            _stopEvent = new ManualResetEvent(false);
            _startEvents = new AutoResetEvent[_downloadThreadCount];
            for (var i = 0; i < _downloadThreadCount; i++)
            {
                // Finish events start signaled so that ClearCache's WaitAll does not block before
                // the first pass.
                _queueFinish[i] = new ManualResetEvent(true);
                _startEvents[i] = new AutoResetEvent(false);
            }

            _cleanerEvent = new AutoResetEvent(false);

            DicomSourceFile.Init();
        }
        #region Download methods
        /// <summary>
        /// A group counts as changed only when both sides are present and their checksums differ;
        /// null on either side is treated as unchanged.
        /// </summary>
        public bool CheckFileChanges(FilesData exist, FilesData files)
        {
            return exist != null && files != null && exist.FileCheckSum != files.FileCheckSum;
        }

        /// <summary>
        /// Replaces the worklist with addedFiles, in their order, but reuses the existing FileGroup
        /// object for each key already present so that its file states survive. Null empties the
        /// worklist, and groups that are not passed are dropped. The first call also starts the
        /// cleaner thread.
        /// </summary>
        public void UpdateWorklistGroups(List<FileGroup> addedFiles)
        {
            _listLocker.EnterWriteLock();
            // Each worklist refresh allows one more round of retrying failed files in
            // MainThreadProc.
            _canRetryFails = true;
            if (addedFiles == null)
            {
                _filesWorklist.Clear();
            }
            else
            {
                var newList = new List<FileGroup>();
                foreach (var files in addedFiles)
                {
                    var file = _filesWorklist.FirstOrDefault(t =>
                        t.Encounter.Id == files.Encounter.Id && t.GetHistoryReports == files.GetHistoryReports);

                    if (file == null)
                    {
                        file = files;
                    }
                    else
                    {
                        // The old object stays in the list; it only takes the new file list when
                        // the checksum moved.
                        if (CheckFileChanges(file.Encounter.FilesData, files.Encounter.FilesData))
                        {
                            file.SetFileList(files.Encounter.FilesData, false);
                        }
                        else
                        {
                            // Unchanged: the incoming object takes the existing FilesData, so both
                            // objects share the same per-file statuses.
                            files.Encounter.FilesData = file.Encounter.FilesData;
                        }
                    }
                    newList.Add(file);
                }
                _filesWorklist.Clear();
                _filesWorklist.AddRange(newList);
            }

            // Restarts when the first unfinished group (download list first) differs from the
            // current one, or when nothing is running at all.
            var workingOne = _filesDownload.FirstOrDefault(t => !t.IsFinished) ??
                             _filesWorklist.FirstOrDefault(t => !t.IsFinished);
            if (_currentDownload != workingOne || _currentDownload == null)
            {
                RestartDownload();
            }
            _listLocker.ExitWriteLock();

            // Created lazily on the first worklist update; its loop only runs while
            // _isThreadWorking is true.
            if (_cleanerThread == null)
            {
                _cleanerThread = new Thread(CleanerThreadProc) {Priority = ThreadPriority.Lowest};
                _cleanerThread.Start();                
            }
        }

        /// <summary>
        /// Flags every group of the encounter in both lists for redownload and drops their file
        /// lists, then moves them to the front of the download list. startImmediate only changes
        /// the log line.
        /// </summary>
        public void RedownloadEncounter(int encounterId, bool startImmediate)
        {
            Logger.LogInfo("RedownloadEncounter " + encounterId + (startImmediate ? " start" : ""));
            var redownloadItems = new List<DownloadEncounter>();

            _listLocker.EnterWriteLock();

            foreach (var filegroup in _filesWorklist.Where(t => t.Encounter.Id == encounterId))
            {
                filegroup.Redownload = true;
                redownloadItems.Add(new DownloadEncounter
                {
                    Id = filegroup.Encounter.Id,
                    HistoryReports = filegroup.GetHistoryReports
                });
                // A null FilesData makes MainThreadProc fetch the file list again from DataAccess
                // before queuing.
                filegroup.Encounter.FilesData = null;
            }
            foreach (var filegroup in _filesDownload.Where(t => t.Encounter.Id == encounterId))
            {
                filegroup.Redownload = true;
                redownloadItems.Add(new DownloadEncounter
                {
                    Id = filegroup.Encounter.Id,
                    HistoryReports = filegroup.GetHistoryReports
                });
                filegroup.Encounter.FilesData = null;
            }

            _listLocker.ExitWriteLock();

            if (redownloadItems.Any())
            {
                // Called after the write lock is released, since SetDownloadTop takes it itself
                // and ReaderWriterLockSlim rejects recursive entry by default.
                SetDownloadTop(redownloadItems);
            }
        }

        /// <summary>
        /// Merges one group. A new key is inserted at the front of the worklist; an existing group
        /// only takes a new file list when its checksum differs, in either list.
        /// </summary>
        public void UpdateWorklistGroup(FileGroup files)
        {
            var changed = false;
            _listLocker.EnterWriteLock();

            var file = _filesWorklist.FirstOrDefault(t =>
                        t.Encounter.Id == files.Encounter.Id && t.GetHistoryReports == files.GetHistoryReports);
            if (file == null)
            {
                _filesWorklist.Insert(0, files);
                changed = true;
            }
            else
            {
                if (CheckFileChanges(file.Encounter.FilesData, files.Encounter.FilesData))
                {
                    file.SetFileList(files.Encounter.FilesData, true);
                    changed = true;
                }
            }
            // The same key may also sit in the download list, possibly as a different object, so
            // that copy is updated too.
            file = _filesDownload.FirstOrDefault(t =>
                        t.Encounter.Id == files.Encounter.Id && t.GetHistoryReports == files.GetHistoryReports);
            if (file != null && CheckFileChanges(file.Encounter.FilesData, files.Encounter.FilesData))
            {
                file.SetFileList(files.Encounter.FilesData, true);
                changed = true;
            }
            // Restarts only after a change and only when the front candidate differs from the
            // current group; when both are null nothing happens.
            if (changed)
            {
                var workingOne = _filesDownload.FirstOrDefault(t => !t.IsFinished) ??
                                 _filesWorklist.FirstOrDefault(t => !t.IsFinished);
                if ( _currentDownload != workingOne)
                {
                    RestartDownload();
                }
            }

            _listLocker.ExitWriteLock();
        }

        /// <summary>
        /// Cancels the current pass; MainThreadProc resets the event and chooses a group again.
        /// </summary>
        public void RestartDownload()
        {
            _stopEvent.Set();
            // While paused, the cleaner is woken so it can recheck the space and clear the flag
            // sooner than its 60-second wait.
            if (_freeSpaceLimit)
            {
                _cleanerEvent.Set();
            }
        }

        /// <summary>
        /// Empties both lists without stopping the pass in progress or clearing _currentDownload.
        /// </summary>
        internal void Reset()
        {
            _listLocker.EnterWriteLock();
            _filesWorklist.Clear();
            _filesDownload.Clear();
            _listLocker.ExitWriteLock();
        }

        /// <summary>
        /// Moves the given items to the front of the download list, in the given order, and
        /// restarts unless the first item is already the group in progress.
        /// </summary>
        public void SetDownloadTop(IEnumerable<DownloadEncounter> items)
        {
            // Looked up before taking the write lock; the result is only used for keys that
            // neither list holds.
            var loadItems = ProviderManager.ProcessorWorklist.FindEncounter(items.Select(t => t.Id).ToArray());
            _listLocker.EnterWriteLock();
            var pos = 0;
            foreach (var item in items)
            {
                // An existing group from either list is reused, so the worklist and the download
                // list share one object and one set of file states.
                var newItem = _filesWorklist.FirstOrDefault(t =>
                    t.Encounter.Id == item.Id && t.GetHistoryReports == item.HistoryReports) ??
                              _filesDownload.FirstOrDefault(t => t.Encounter.Id == item.Id && t.GetHistoryReports == item.HistoryReports);
                if (newItem == null)
                {
                    var target = loadItems.FirstOrDefault(e => e.Id == item.Id);
                    if (target == null)
                    {
                        // An encounter unknown to the worklist processor gets a placeholder of
                        // type Unknown with no file list, which MainThreadProc then fetches by id.
                        target = new Encounter
                        {
                            Type = EncounterType.Unknown,
                            EncounterData = new Client.Classes.Encounter
                            {
                                Id = item.Id
                            },
                            FilesData = null
                        };
                    }
                    newItem = new FileGroup(target, item.HistoryReports);
                }
                // Removes by encounter id only, so a group of the same encounter with the other
                // history flag also leaves the download list. Example: list [X,B,A] and items
                // [A,B] give [A,X,B] and then [A,B,X].
                var index = _filesDownload.FindIndex(t => t.Encounter.Id == newItem.Encounter.Id);
                if (index >= 0)
                {
                    _filesDownload.RemoveAt(index);
                }

                // Appends when pos has reached the end, which can happen after a removal shortened
                // the list.
                if (pos >= _filesDownload.Count)
                {
                    _filesDownload.Add(newItem);
                }
                else
                {
                    _filesDownload.Insert(pos, newItem);
                }
                pos++;
            }
            _listLocker.ExitWriteLock();

            if (pos > 0)
            {
                var firstItem = items.FirstOrDefault();
                var current = _currentDownload;
                if (current == null || current.Encounter.Id != firstItem.Id)
                {
                    RestartDownload();
                }
                else
                {
                    // The same encounter is running, but some item for it asks for a different
                    // history flag, so the pass restarts.
                    if (items.Any(t => t.Id == firstItem.Id && t.HistoryReports != current.GetHistoryReports))
                    {
                        RestartDownload();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the matching groups from the download list only; the pass restarts only when one
        /// of them is the group in progress.
        /// </summary>
        public void RemoveDownloadFiles(DownloadEncounter[] encounters)
        {
            var restartDownload = false;
            _listLocker.EnterWriteLock();
            foreach (var item in encounters)
            {
                var index = _filesDownload.FindIndex(t => t.Encounter.Id == item.Id && t.GetHistoryReports == item.HistoryReports);
                if (index >= 0)
                {
                    if (_filesDownload[index] == _currentDownload)
                    {
                        restartDownload = true;
                    }
                    _filesDownload.RemoveAt(index);
                }
            }
            _listLocker.ExitWriteLock();

            if (restartDownload)
            {
                RestartDownload();
            }
        }

        public void RemoveWorklistFiles(int[] encounterIds)
        {
            var resetCurrent = false;
            _listLocker.EnterWriteLock();
            foreach(var encounterId in encounterIds)
            {
                // For each id, only a group whose GetHistoryReports is true is matched and
                // removed.
                var group = _filesWorklist.FirstOrDefault(t => t.Encounter.Id == encounterId && t.GetHistoryReports);
                if (group != null)
                {
                    if (group == _currentDownload)
                    {
                        resetCurrent = true;
                    }
                    _filesWorklist.Remove(group);
                }
            }
            _listLocker.ExitWriteLock();

            if (resetCurrent)
            {
                RestartDownload();
            }
        }

        /// <summary>
        /// Reports one state per requested key, in request order. The download list wins over the
        /// worklist for the same key, and an unknown key reports DontDownload.
        /// </summary>
        public EncounterDownloadState[] GetFileStatuses(DownloadEncounter[] encounters)
        {
            var res = new List<EncounterDownloadState>();
            _listLocker.EnterReadLock();
            foreach (var item in encounters)
            {
                var encounter = _filesDownload.FirstOrDefault(t => t.Encounter.Id == item.Id && t.GetHistoryReports == item.HistoryReports);
                if (encounter == null)
                {
                    encounter = _filesWorklist.FirstOrDefault(t => t.Encounter.Id == item.Id && t.GetHistoryReports == item.HistoryReports);
                }
                var stat = encounter == null ?
                    new EncounterDownloadState
                    {
                        Id = item.Id, 
                        State = DownloadState.DontDownload
                    } :
                    encounter.GetFileStatusesCount(_currentDownload);
                res.Add(stat);
            }            
            _listLocker.ExitReadLock();

            return res.ToArray();
        }

        /// <summary>
        /// Returns the live group object from the list; the lock covers only the lookup, not later
        /// use of the result.
        /// </summary>
        public FileGroup GetEncounterFiles(int encounterId, bool historyReports)
        {
            _listLocker.EnterReadLock();
            var group = _filesDownload.FirstOrDefault(t => t.Encounter.Id == encounterId && t.GetHistoryReports == historyReports) 
                ?? _filesWorklist.FirstOrDefault(t => t.Encounter.Id == encounterId && t.GetHistoryReports == historyReports);
            _listLocker.ExitReadLock();

            return group;
        }

        /// <summary>
        /// Repeated calls do nothing. Each worker gets its index as its parameter, and the workers
        /// block on their start events until MainThreadProc runs a pass.
        /// </summary>
        public void Start()
        {
            if (_isThreadWorking)
                return;

            _isThreadWorking = true;
            for (var i = 0; i < _downloadThreadCount; i++)
            {
                _queueTreads[i] = new Thread(DownloadThreadProc);
                _queueTreads[i].Start(i);
            }
            _mainThread = new Thread(MainThreadProc);
            _mainThread.Start();
        }

        public void Stop()
        {
            if (!_isThreadWorking)
                return;

            // Clearing the flag first means every loop exits when it next wakes.
            _isThreadWorking = false;
            _stopEvent.Set();
            // Workers blocked on their start events would otherwise never see the cleared flag.
            foreach (var start in _startEvents)
                start.Set();

            // The main thread gets five seconds and each worker one second before Abort is called.
            if (!_mainThread.Join(5000))
            {
                _mainThread.Abort();
            }
            _mainThread = null;
            foreach (var thr in _queueTreads)
            {
                if (!thr.Join(1000))
                    thr.Abort();
            }
            // The lists are cleared only after the threads are gone, so no pass can pick a group
            // from half-cleared lists.
            _listLocker.EnterWriteLock();
            _filesDownload.Clear();
            _filesWorklist.Clear();
            _listLocker.ExitWriteLock();

            if (_cleanerThread != null)
            {
                // Wakes the cleaner out of its 60-second wait so that it sees the cleared flag and
                // exits.
                _cleanerEvent.Set();
                if (!_cleanerThread.Join(1000))
                {
                    _cleanerThread.Abort();
                }
                _cleanerThread = null;
            }
        }

        /// <summary>
        /// Builds the target path and makes sure its folder exists. A failure to create the folder
        /// is only logged, so the error surfaces later when the temp file cannot be created.
        /// </summary>
        private string GetStoragePath(FileSpec fileSpec)
        {
            var path = Path.Combine(_workPath, fileSpec.ClientId.ToString(), fileSpec.FileEncounterId.ToString());
            lock (_createDirLock)
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("ERROR CreateDirectory (" + path + ")", ex);
                }
            }

            // Plain files are named by Id, for example "7.dcm". Documents add the creation ticks
            // in hex, the sign status as a number and, if present, the status ticks, as in
            // "7_<hex>_2.pdf", so a re-signed document gets a new file name.
            return Path.Combine(path, fileSpec.Id + (fileSpec.IsDocument ?
                       "_" + fileSpec.CreateDate.Ticks.ToString("X2") + "_"
                       + (int) fileSpec.SignStatus + (fileSpec.StatusTime.HasValue ?
                           "_" + fileSpec.StatusTime.Value.Ticks.ToString("X2") : "")
                       : "") + "." + fileSpec.FileExt);
        }

        private bool IsFileCompressedExt(string fileName)
        {
            // Compares in lower case, so ".ZIP" also counts.
            return _compressedExt.Contains(Path.GetExtension(fileName).ToLower());
        }

        private void TryDeleteFile(string path)
        {
            // At most three tries. A read-only file has its flag cleared and is tried again; an
            // IOException is logged and retried unless the processor is stopping.
            for(var i = 0; i < 3; i++) // try to be sure that no orphan files are left
            {
                try
                {
                    File.Delete(path);
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    //. Remove readonly flag
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                    }
                }
                catch (IOException exception)
                {
                    Logger.LogError("ERROR DeleteFile (" + path + ")", exception);
                    if (_isThreadWorking == false)
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes files, then subfolders recursively, then the folder itself. It returns the
        /// summed length of the files it tried to delete, and returns early once the processor
        /// stops, leaving the rest on disk.
        /// </summary>
        public long DeleteDirectory(string path)
        {
            var deletedSize = 0L;
            DirectoryInfo directory = null;
            try
            {
                directory = new DirectoryInfo(path);
                foreach (var fi in directory.GetFiles())
                {
                    TryDeleteFile(fi.FullName);
                    deletedSize += fi.Length;
                    if (!_isThreadWorking)
                        return deletedSize;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR Delete files in directory (" + path + ")", ex);
            }

            if (directory != null)
            {
                try
                {
                    foreach (var di in directory.GetDirectories())
                    {
                        deletedSize += DeleteDirectory(di.FullName);
                        if (!_isThreadWorking)
                            return deletedSize;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("ERROR GetDirectories (" + path + ")", ex);
                }
            }
            try
            {
                // Non-recursive delete: it fails, with the error logged, if anything is still left
                // inside.
                Directory.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR DeleteDir (" + path + ")", ex);
            }
            return deletedSize;
        }

        /// <summary>
        /// Deletes encounter folders, oldest last write first within each client folder, until more
        /// than needSizeMb has been removed. Example: need 300 with folders of 200 and 150 MB: 200
        /// is not enough, and after 350 it stops. Returns the removed bytes.
        /// </summary>
        private long FreeSpace(int needSizeMb, int currentClientId)
        {
            long total = 0;
            var removes = 0;
            DirectoryInfo[] di = null;
            try
            {
                di = new DirectoryInfo(_workPath).GetDirectories();
            }
            catch (Exception ex)
            {
                Logger.LogError("FreeSpace main", ex);
                return 0;
            }

            foreach (var clientDir in di)
            {
                Logger.LogInfo("Clear " + clientDir.FullName);
                var freeEnouth = false;
                // A client folder name that is not a number leaves clientId at zero.
                int.TryParse(clientDir.Name, out var clientId);
                DirectoryInfo[] encounterDir = null;
                try
                {
                    encounterDir = clientDir.GetDirectories()
                        .OrderBy(p => p.LastWriteTime)
                        .ToArray();
                }
                catch (Exception ex)
                {
                    Logger.LogError("FreeSpace item", ex);
                }

                if (encounterDir != null)
                {
                    foreach (var encounter in encounterDir)
                    {
                        var encounterId = 0;
                        var canRemove = true;
                        // In the current client's folder, an encounter the worklist processor
                        // still knows is kept; all other folders can be removed.
                        if (clientId == currentClientId && int.TryParse(encounter.Name, out encounterId))
                        {
                            _listLocker.EnterReadLock();
                            if (_filesWorklist != null)
                            {
                                canRemove = !ProviderManager.ProcessorWorklist.FindEncounter(new[] { encounterId }).Any();
                            }
                            _listLocker.ExitReadLock();
                        }
                        if (canRemove)
                        {
                            removes++;
                            total += DeleteDirectory(encounter.FullName);
                            // Whole megabytes by integer division with a strict comparison.
                            // Stopping the processor also ends the sweep.
                            if (total / 1048576 > needSizeMb || !_isThreadWorking)
                            {
                                Logger.LogInfo("Free Space " + needSizeMb + "Mb has been reached - " +
                                               (total / 1048576));
                                freeEnouth = true;
                                break;
                            }
                        }
                    }
                    if (freeEnouth)
                        break;
                }
            }

            Logger.LogInfo("Disk cleaning: deleted - " + (total / 1048576) + "Mb, directories - " + removes);
            return total;
        }

        /// <summary>
        /// Deletes every encounter folder last written before limitTime, except the current
        /// client's encounters that the worklist processor still knows.
        /// </summary>
        private void DeleteOldFiles(DateTime limitTime, int currentClientId)
        {
            DirectoryInfo[] di = null;
            try
            {
                di = new DirectoryInfo(_workPath).GetDirectories();
            }
            catch (Exception ex)
            {
                Logger.LogError("DeleteOldFiles main", ex);
                return;
            }

            foreach (var directory in di)
            {
                int.TryParse(directory.Name, out var clientId);
                DirectoryInfo[] subDirs = null;
                try
                {
                    subDirs = directory.GetDirectories().Where(t => t.LastWriteTime < limitTime)
                        .OrderBy(p => p.LastWriteTime)
                        .ToArray();
                }
                catch (Exception ex)
                {
                    Logger.LogError("DeleteOldFiles item", ex);
                }

                if (subDirs != null)
                {
                    foreach (var encounter in subDirs)
                    {
                        var encounterId = 0;
                        var canRemove = true;
                        if (clientId == currentClientId && int.TryParse(encounter.Name, out encounterId))
                        {
                            _listLocker.EnterReadLock();
                            if (_filesWorklist != null)
                            {
                                canRemove = !ProviderManager.ProcessorWorklist.FindEncounter(new[] { encounterId }).Any();
                            }
                            _listLocker.ExitReadLock();
                        }
                        if (canRemove)
                        {
                            Logger.LogInfo("Delete old - " + encounter.FullName);
                            DeleteDirectory(encounter.FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every 60 seconds or when woken: it deletes expired folders, checks free space and
        /// frees space if it is below the floor. A change in the low-space state sets the stop
        /// event, so MainThreadProc either leaves its pause or abandons the running pass.
        /// </summary>
        private void CleanerThreadProc()
        {
            while (_isThreadWorking)
            {
                var clientId = ProviderManager.CurrentUser.ClientId;
                DeleteOldFiles(DateTime.Now.AddDays(-1*_keepDays), clientId);

                var isFreeSpaceLimit = GetDiskFreeSpaceEx(_workPath, out var left, out _, out _) && left / 1048576 < (ulong)_minFreeSpaceMb;
                if (isFreeSpaceLimit)
                {
                    Logger.LogInfo("Start disk cleaning due to low free space: " + _minFreeSpaceMb + " / " + (int)(left / 1048576));
                    // Asks for the shortfall in MB. Example: floor 1000 and 600 left asks for more
                    // than 400 MB; the space is measured again only if something was deleted.
                    if (FreeSpace(_minFreeSpaceMb - (int)(left / 1048576), clientId) > 0)
                    {
                        isFreeSpaceLimit = GetDiskFreeSpaceEx(_workPath, out left, out _, out _) && left / 1048576 < (ulong)_minFreeSpaceMb;
                    }
                }

                if (_freeSpaceLimit != isFreeSpaceLimit)
                {
                    _freeSpaceLimit = isFreeSpaceLimit;
                    if (_freeSpaceLimit)
                    {
                        Logger.LogInfo("Not enough DiskFreeSpace: " + (left / 1048576) + "Mb");
                    }
                    _stopEvent.Set();
                }

                _cleanerEvent.WaitOne(60000);
            }
        }
        /// <summary>
        /// Cancels the pass and waits until every worker is idle before deleting. clientId above
        /// zero clears that client's folder; otherwise every client folder under the root is
        /// cleared.
        /// </summary>
        public void ClearCache(int clientId)
        {
            _stopEvent.Set();

            WaitHandle.WaitAll(_queueFinish);

            var root = new DirectoryInfo(clientId > 0 ? Path.Combine(_workPath, clientId.ToString()) : _workPath);
            // A store folder not made yet (nothing cached) is an empty cache.
            foreach (var dir in root.Exists ? root.GetDirectories() : new DirectoryInfo[0])
            {
                DeleteDirectory(dir.FullName);
            }
            // After the files are gone, both lists are emptied and the main thread is told to
            // choose again; Start only does something if the processor was stopped.
            Reset();
            RestartDownload();

            Start();
        }
        /// <summary>
        /// A missing file is fine, and errors are logged rather than thrown.
        /// </summary>
        private void DeleteFile(string fileName)
        {
            
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch (Exception ex)
            {
                Logger.LogError("FAIL file deleting: " + fileName, ex);
            }
        }

        /// <summary>
        /// Streams one file into stream, with up to _downloadAttemptCount tries. It returns false
        /// when the stop event is set or when the last try fails, and true only after a complete,
        /// non-empty download.
        /// </summary>
        private bool DownloadFile(int index, FileSpec fileItem, Stream stream)
        {
            var result = true;
            var objectName = fileItem.ClientId + "/" + (fileItem.IsDocument ? "D_" : "F_") + fileItem.Id;
            Logger.LogInfo("Start " + index + ": " + objectName);

            var attempt = 0;
            var source = new CancellationTokenSource();
            var watch = new Stopwatch();
            var user = ProviderManager.CurrentUser;
            while (attempt < _downloadAttemptCount)
            {
                try
                {
                    // Each try seeks back to the start so that a retry writes from the beginning.
                    stream.Seek(0, SeekOrigin.Begin);
                    watch.Reset();
                    watch.Start();
                    attempt++;
                    
                    var task = ProviderManager.DataAccess.DownloadFileAsync(user.AccessParam, fileItem, source.Token, stream);
                    // Polls every 10 ms; a set stop event cancels the token and leaves the poll
                    // without waiting for the task.
                    while (!task.Wait(10))
                    {
                        if (_stopEvent.WaitOne(0))
                        {
                            Logger.LogInfo("Cancel Download " + index + ": " + objectName);
                            source.Cancel();
                            break;
                        }
                    }
                    if (!_stopEvent.WaitOne(0))
                    {
                        if (task.Status == TaskStatus.Faulted)
                        {
                            // A faulted task is rethrown so the catch below logs it and the next
                            // try begins.
                            throw task.Exception ?? new Exception("Unknown Exception");
                        }
                        
                        watch.Stop();
                        // An empty result counts as a failed try.
                        if (stream.Length == 0) throw new Exception(objectName + " has zero length");
                    }
                    break;
                }
                catch (Exception ex)
                {
                    watch.Stop();
                    Logger.LogError("FAIL download " + index + ": " + objectName + (attempt >= _downloadAttemptCount ? " - STOP after "+attempt+" attempt(s)" : ""), ex);
                    // Only the last try's failure marks the download failed; earlier failures loop
                    // again.
                    if (attempt >= _downloadAttemptCount)
                    {
                        result = false;
                    }
                }
            };

            if (_stopEvent.WaitOne(0) || !result)
                return false;

            // Example: 2048000 bytes in 4000 ms logs "2000.00Kb 4.00s 500.00Kb/s".
            Logger.LogInfo("Finish " + index + ": " + objectName + " (" 
                           + (stream.Length/1024d).ToString("F") + "Kb "
                           + (watch.ElapsedMilliseconds / 1000d).ToString("F") + "s "
                           + (1000d*stream.Length/watch.ElapsedMilliseconds/1024d).ToString("F") + "Kb/s)");
            return true;
        }

        /// <summary>
        /// ProcessFile checks the decrypted download. If it matches a known archive signature it
        /// tries to decompress it into dstName + ".unpack", still encrypted. The result, unpacked
        /// or raw, is then moved to dstName, replacing any existing file.
        /// </summary>
        private bool ProcessFile(bool tryUnpack, FileStream stream, string dstName)
        {
            // Full path of the temp file; it becomes the source of the final move unless an
            // unpacked file replaces it.
            var file = stream.Name;
            string origin = null;
            if (tryUnpack)
            {
                using (var encryptInput =
                    new CryptStream(stream, CryptoStreamMode.Read, false))
                {
                    if (FileChecker.CheckSignature(encryptInput) != ArchiveFormat.NotSupported)
                    {
                        var unpacker = new Zipper();
                        var unpackName = dstName + ".unpack";
                        
                        OperationResult result;
                        using (var st = new FileStream(unpackName, FileMode.Create))
                        {
                            using (var encryptOutput =
                                new CryptStream(st, CryptoStreamMode.Write, false))
                            {
                                result = unpacker.Decompress(encryptInput, encryptOutput, 0);
                            }
                        }
                        // On success the temp file is marked for deletion and the unpacked file is
                        // moved; on failure the partial unpacked file is deleted and the raw temp
                        // file is moved.
                        if (result == OperationResult.Success)
                        {
                            origin = file;
                            file = unpackName;
                        }
                        else
                        {
                            DeleteFile(unpackName);
                        }
                    }
                }
            }

            // The file must be closed before it can be deleted or moved.
            stream.Dispose();
            if (!string.IsNullOrEmpty(origin))
            {
                DeleteFile(origin);
            }

            // File.Move with two arguments does not overwrite, so any existing target is removed
            // first.
            DeleteFile(dstName);
            try
            {
                File.Move(file, dstName);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("FAIL rename: " + file + " to " + dstName, ex);
            }
            // After a failed move the source file stays on disk under its temp or ".unpack" name.
            return false;
        }

        /// <summary>
        /// Worker loop. It waits for its own start event, then takes files from the shared queue
        /// until the queue is empty or a stop is set, and then signals its finish event so
        /// MainThreadProc's WaitAll can return.
        /// </summary>
        private void DownloadThreadProc(object param)
        {
            var index = (int) param;
            while (_isThreadWorking)
            {
                if (_startEvents[index].WaitOne())
                {
                    Logger.LogInfo("Download Thread " + index + " starts");
                    while (_isThreadWorking)
                    {
                        FileSpec item = null;

                        lock (_queueLock)
                        {
                            if (_queueDownload.Any())
                            {
                                item = _queueDownload[0];
                                _queueDownload.RemoveAt(0);
                            }
                        }

                        // An empty queue or a stop ends this worker's pass.
                        if (_stopEvent.WaitOne(0) || item == null)
                        {
                            break;
                        }

                        var filePath = GetStoragePath(item);

                        var fail = false;
                        if (IsFileCompressedExt(filePath))
                        {
                            // "7.zip" becomes "7", so the stored file carries the unpacked content
                            // under the bare name.
                            filePath = Path.ChangeExtension(filePath, null);
                        }

                        try
                        {
                            // Only files that fail this check are downloaded; otherwise the
                            // existing file is kept and marked as downloaded below.
                            if (Crypto.Instance.CheckFile(filePath) == false)
                            {
                                var tempName = filePath + ".tmp";

                                FileStream stream;
                                try
                                {
                                    // The download goes into "<path>.tmp" and is renamed only
                                    // after it succeeds, so a partial download never sits under
                                    // the final name.
                                    stream = new FileStream(tempName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                                }
                                catch(Exception ex)
                                {
                                    stream = null;
                                    fail = true;
                                    Logger.LogError("FAIL " + index + " create file: " + tempName, ex);
                                }

                                if (stream != null)
                                {
                                    var success = false;
                                    using (var encryptStream =
                                        new CryptStream(stream, CryptoStreamMode.Write, false))
                                    {
                                        success = DownloadFile(index, item, encryptStream);
                                    }

                                    if (success)
                                    {
                                        // ProcessFile disposes the raw stream and renames the temp
                                        // file. Documents are never unpacked. A failed rename
                                        // leaves no file under the final name.
                                        fail = !ProcessFile(!item.IsDocument, stream, filePath);
                                    }
                                    else
                                    {
                                        fail = true;
                                        stream.Dispose();
                                        DeleteFile(tempName);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            fail = true;
                            Logger.LogError("Error in Download Thread " + index, ex);
                        }

                        // On stop the file's status is left as it was, and the same file can be
                        // queued again on the next pass.
                        if (_stopEvent.WaitOne(0))
                        {
                            break;
                        }

                        if (fail)
                        {
                            // Error files can later be reset to DontDownload by MainThreadProc's
                            // retry round.
                            item.DownloadStatus = DownloadStatus.Error;
                        }
                        else
                        {
                            if (item.FileType == FileType.Dicom)
                            {
                                TrimDicomImage(filePath);
                            }
                            item.DownloadStatus = DownloadStatus.Downloaded;
                            item.SaveFileName = filePath;
                        }
                    }
                    Logger.LogInfo("Download Thread " + index + " finishes");
                }

                // Set even when the loop ended because the processor is stopping, so no WaitAll
                // stays blocked on this worker.
                _queueFinish[index].Set();
            }
        }
        
        /// <summary>
        /// Each turn resets the stop event, waits out any low-space pause, picks one group and runs
        /// a single pass of the workers over its files. Any later stop signal sends it back to the
        /// top to choose again.
        /// </summary>
        private void MainThreadProc()
        {
            while (_isThreadWorking)
            {
                _stopEvent.Reset();
                if (_freeSpaceLimit)
                {
                    // Paused: it waits for a stop signal, from a change of the low-space flag,
                    // RestartDownload or Stop, and then checks the flag again.
                    _stopEvent.WaitOne();
                    _stopEvent.Reset();
                    if (_freeSpaceLimit || !_isThreadWorking)
                        continue;
                }
                _listLocker.EnterReadLock();
                FileGroup workingOne = _filesDownload.FirstOrDefault(t => !t.IsFinished);
                if (workingOne == null)
                {
                    // A worklist group is taken only when it is flagged for redownload or allowed
                    // to auto-download.
                    workingOne = _filesWorklist.FirstOrDefault(t => !t.IsFinished && (t.Redownload || ConfigManager.CanAutoDownload(t.Encounter)));
                }
                // One retry round per worklist refresh: Error files in all worklist groups go back
                // to DontDownload, and the first group that had one becomes the working group.
                if (workingOne == null && _canRetryFails)
                {
                    foreach (var item in _filesWorklist)
                    {
                        var fileData = item.Encounter.FilesData;
                        if(fileData == null) continue;
                        foreach (var fileSpec in fileData.Files)
                        {
                            if(fileSpec.DownloadStatus == DownloadStatus.Error)
                            {
                                fileSpec.DownloadStatus = DownloadStatus.DontDownload;
                                workingOne = workingOne ?? item;
                            }
                        }
                        _canRetryFails = false;
                    }
                }
                // Set while still holding the lock, so the list-editing methods compare against a
                // consistent choice.
                _currentDownload = workingOne;
                _listLocker.ExitReadLock();

                if (workingOne != null)
                {
                    // The redownload flag is cleared as soon as the group is picked.
                    workingOne.Redownload = false;
                    Logger.LogInfo("Download encounter " + workingOne.Encounter.Id);
                    // A missing file list is fetched by encounter id and history flag. A fetch
                    // failure is logged and leaves FilesData null, so no pass runs for the group
                    // this turn.
                    if (workingOne.Encounter.FilesData == null)
                    {
                        try
                        {
                            var user = ProviderManager.CurrentUser;
                            workingOne.SetFileList(DataTranslator.WebToLocal(
                                ProviderManager.DataAccess.GetEncounterFiles(user.AccessParam, workingOne.Encounter.Id,
                                    workingOne.GetHistoryReports), user.ClientId), false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("ERROR GetEncounterFiles", ex);
                        }
                    }

                    if (!_stopEvent.WaitOne(0))
                    {
                        var files = workingOne.Encounter.FilesData;

                        if (files != null)
                        {
                            lock (_queueLock)
                            {
                                // The whole file list is queued, including files already on disk;
                                // workers skip the ones that pass Crypto.Instance.CheckFile.
                                foreach (var file in files.Files)
                                {
                                    _queueDownload.Add(file);
                                }
                            }

                            // Finish events are reset before the workers are woken, so WaitAll
                            // waits for this pass and not an earlier one.
                            foreach (var item in _queueFinish)
                            {
                                item.Reset();
                            }

                            foreach (var start in _startEvents)
                                start.Set();
                            WaitHandle.WaitAll(_queueFinish);

                            // Leftover items after a stop are cleared, so the next pass starts
                            // with only its own files.
                            lock (_queueLock)
                            {
                                _queueDownload.Clear();
                            }
                        }

                        if (!_stopEvent.WaitOne(0))
                        {
                            Logger.LogInfo("Finish Download Encounter " + workingOne.Encounter.Id +
                                           (files == null ? "" : ", "+files.Files.Length+ " file(s)"));
                        }
                        _currentDownload = null;
                    }
                }
                else
                {
                    Logger.LogInfo("No encounter to download");
                    // Idle until a list change, the cleaner or Stop sets the stop event.
                    if(_isThreadWorking)
                        _stopEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Writes a ".trd" file next to the image holding the trimmed rectangle as left, top, width
        /// and height. Example: Left 10, Top 20, Right 110, Bottom 220 writes 10, 20, 100, 200. An
        /// existing ".trd" skips the work, and an untrimmed image writes nothing, so it is checked
        /// again next time.
        /// </summary>
        private void TrimDicomImage(string dicomPath)
        {
            var trimPath = dicomPath + ".trd";
            if (File.Exists(trimPath))
                return;
            try
            {
                bool isTrimmed;
                Rect rect;
                lock (_trimLock)
                {
                    rect = DicomSourceFile.GetTrimmedRect(dicomPath, out isTrimmed);
                }

                if (isTrimmed)
                {
                    using (var bw = new BinaryWriter(File.OpenWrite(trimPath)))
                    {
                        bw.Write(rect.Left);
                        bw.Write(rect.Top);
                        bw.Write(rect.Right - rect.Left);
                        bw.Write(rect.Bottom - rect.Top);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR dicom trimming", ex);
            }
        }
        #endregion
    }
}
