/*
 * Keeps a persisted queue of upload, finish and review tasks and runs them one at a time on a
 * background thread through ProviderManager.DataAccess. Start loads the queue from a JSON list
 * file and launches the worker, TaskAdd appends a task and wakes it, and Stop signals it, waits
 * for it, then saves and clears the list. Each change to the list happens under the reader-writer
 * lock and is followed by rewriting the whole file, so the file tracks the list. A task that
 * throws is put back with a five-minute delay, while a task whose input is missing is copied as
 * JSON into an Errors folder.
 */
using Newtonsoft.Json;
using Radiology.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ObnoRa.Source
{
    public class ProcessorUpload
    {
        private string _taskFileDir;
        /// <summary>
        /// Guards _taskList: the worker looks for the next task under the read lock, while TaskAdd,
        /// Stop and the worker's remove-and-requeue step take the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _listLocker = new ReaderWriterLockSlim();
        private readonly List<TaskData> _taskList = new List<TaskData>();
        /// <summary>
        /// Auto-reset signal that wakes the worker early when a task is added or Stop is called;
        /// without it the worker only rechecks the list every ten seconds.
        /// </summary>
        private readonly AutoResetEvent _taskEvent = new AutoResetEvent(false);

        public string TaskFilePath;
        public int TaskAttemptCount;

        /// <summary>
        /// The task the worker is processing. It is picked from the list under the read lock and
        /// cleared only after the list has been updated and saved.
        /// </summary>
        private volatile TaskData _currentTask;
        private bool _isThreadWorking;
        private Thread _mainThread;
        /// <summary>
        /// TypeNameHandling.Auto writes a type name for each item whose runtime type differs from
        /// the declared TaskData. This lets LoadTasks rebuild TaskUploadFile, TaskFinish and
        /// TaskReview objects from the list file. Null-valued properties are left out of the file.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Raised after a successful upload or finish task with that task; review tasks complete
        /// without raising it.
        /// </summary>
        public event TaskFinishedHandler FinishHandler;

        public ProcessorUpload()
        {
            _taskFileDir = ConfigManager.UploadTaskPath;
            TaskFilePath = Path.Combine(_taskFileDir, "tasks.list");
        }

        /// <summary>
        /// Sets the working flag first, then loads the list and starts a new worker only if there
        /// is no thread or the last one has stopped. LoadTasks runs before the thread starts, so
        /// the worker sees the persisted tasks on its first pass.
        /// </summary>
        public void Start()
        {
            if (!_isThreadWorking)
            {
                _isThreadWorking = true;
                if (_mainThread == null || _mainThread.ThreadState == ThreadState.Stopped)
                {
                    LoadTasks();

                    _mainThread = new Thread(MainThreadProc);
                    _mainThread.Start();
                }
            }
        }
        /// <summary>
        /// The flag is cleared before the event is set, so a worker woken from its wait sees the
        /// flag and leaves its loop. It gets five seconds to finish its current task before Abort.
        /// The list is then saved and emptied under the write lock, so a later Start reloads it
        /// from the file.
        /// </summary>
        public void Stop()
        {
            if (_isThreadWorking)
            {
                _isThreadWorking = false;

                _taskEvent.Set();
                if (_mainThread != null)
                {
                    if (ThreadState.Stopped != _mainThread.ThreadState && !_mainThread.Join(5000))
                    {
                        _mainThread.Abort();
                    }
                    _mainThread = null;
                }

                _listLocker.EnterWriteLock();
                SaveTasks();
                _taskList.Clear();
                _listLocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Tries the delete at most three times. A read-only file has its attribute cleared and is
        /// tried again. An IOException is logged and retried only while the worker runs; once
        /// stopped, it gives up after the first one. For example, a read-only file fails on try
        /// one, is made Normal, and is deleted on try two. Other exceptions propagate to the
        /// caller.
        /// </summary>
        private void TryDeleteFile(string path)
        {
            int count = 0;
            while (count < 3)
            {
                try
                {
                    count++;
                    File.Delete(path);
                }
                catch (UnauthorizedAccessException)
                {
                    FileAttributes attributes = File.GetAttributes(path);

                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                    }
                    continue;
                }
                catch (IOException innerException)
                {
                    Logger.LogError("ERROR DeleteFile (" + path + ")", innerException);
                    if (_isThreadWorking)
                    {
                        continue;
                    }
                }
                break;
            }
        }

        private void TaskFinished(TaskData task)
        {
            // Copies the delegate to a local, so a subscriber removed between the null check and
            // the call cannot leave a null to invoke.
            var handler = FinishHandler;
            if (handler != null) { handler(task); }
        }

        private void MainThreadProc()
        {
            while (_isThreadWorking)
            {
                DateTime now;
                bool error = false;
                // With no logged-in user nothing is picked; _currentTask is still null from the
                // previous pass, so the loop falls through to the timed wait.
                LoggedUser user = ProviderManager.CurrentUser;
                if (user != null)
                {
                    _listLocker.EnterReadLock();
                    now = DateTime.Now;
                    // Takes the first queued task of the current user whose retry time has passed.
                    // Tasks of other users stay queued. A task that failed at 10:00 has NextAtempt
                    // 10:05 and is skipped until then.
                    _currentTask = _taskList.FirstOrDefault(t => t.UserId == user.UserId && t.NextAtempt < now);
                    _listLocker.ExitReadLock();
                }

                if (_currentTask != null)
                {
                    // Shared by the branches below and disposed after them, whatever the outcome.
                    Stream stream = null;

                    if (_currentTask is TaskUploadFile)
                    {
                        try
                        {
                            TaskUploadFile task = _currentTask as TaskUploadFile;
                            string fileName = Path.GetFileName(task.FilePath);
                            Logger.LogInfo("Process task: " + _currentTask.ClientId.ToString() + "-" + _currentTask.EncounterId.ToString() +
                                " (" + _currentTask.TaskId + ") upload file " + task.FilePath);

                            if (File.Exists(task.FilePath))
                            {
                                // Compressed uploads read the file through CryptStream and write a
                                // BZip2 archive into memory, so a file named scan.dcm is sent as
                                // scan.dcm.bz2.
                                if (task.ToCompressed)
                                {
                                    stream = new MemoryStream();
                                    var zip = new Zipper();

                                    using (var sr = new CryptStream(new FileStream(task.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read), CryptoStreamMode.Read, true))
                                    {
                                        OperationResult result = zip.Compress(stream, sr, Path.GetFileName(task.FilePath), ArchiveFormat.BZip2, CompressionLevel.Normal);
                                        if (OperationResult.NoErrors != result)
                                        {
                                            throw new Exception("Compression error " + result.ToString("G"));
                                        }
                                    }

                                    // Compress leaves the memory stream positioned at its end, so
                                    // it is rewound or the upload would read nothing.
                                    stream.Seek(0, SeekOrigin.Begin);
                                    fileName = fileName + ".bz2";
                                }
                                else
                                {
                                    stream = new CryptStream(new FileStream(task.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), CryptoStreamMode.Read, true);
                                }

                                long fileId = ProviderManager.DataAccess.UploadFile(user.AccessParam,
                                    new UploadFileTask { TaskId = task.TaskId, ProcedureIds = task.ProcedureIds, FileType = (FileType)task.FileType },
                                    stream, fileName);
                                Logger.LogInfo("Upload is finished: id=" + fileId);

                                // The handler runs and the local file is deleted only after
                                // UploadFile returned without throwing. A failed upload keeps the
                                // file for the retry.
                                TaskFinished(task);
                                TryDeleteFile(task.FilePath);
                            }
                            else
                            {
                                Logger.LogInfo("Can't find upload file");
                                // Because error stays false here, the task is also removed from
                                // the queue below and not retried; only the copy in Errors
                                // remains.
                                SaveErrorTask(_currentTask);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("ERROR upload file", ex);
                            // Marks the task for the five-minute requeue below.
                            error = true;
                        }
                    }
                    else if (_currentTask is TaskFinish)
                    {
                        try
                        {
                            TaskFinish task = _currentTask as TaskFinish;
                            Logger.LogInfo("Process task: " + _currentTask.ClientId.ToString() + "-" + _currentTask.EncounterId.ToString() +
                                " (" + _currentTask.TaskId + ") status " + task.ProcedureStatus + ", procedures " + string.Join(",", task.ProcedureIds) + 
                                (task.Document != null ? ", document" : "") + (task.Audio != null ? ", audio - " + task.Audio.FilePath : ""));

                            // Audio is optional. If its file is missing, the task is copied to
                            // Errors, but the request below is still sent, with a null stream.
                            if (task.Audio != null)
                            {
                                if (File.Exists(task.Audio.FilePath))
                                {
                                    stream = new CryptStream(new FileStream(task.Audio.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), CryptoStreamMode.Read, true);
                                }
                                else
                                {
                                    SaveErrorTask(_currentTask);
                                }
                            }

                            // Report and Review are only filled when the task carries them, and
                            // AudioDuration is 0 without audio.
                            ProviderManager.DataAccess.FinishProcedures(user.AccessParam,
                                new FinishTaskRequest
                                {
                                    TaskId = task.TaskId, ProcedureIds = task.ProcedureIds, EncounterId = task.EncounterId,
                                    ProcedureStatus = (ProcedureStatus)task.ProcedureStatus, Note = task.Note,
                                    SignedDocumentIds = task.SignedDocumentIds,
                                    Report = task.Document != null ? new FinishTaskReport
                                    {
                                        DocumentId = task.Document.DocumentId, FormId = task.Document.FormId,
                                        TextData = task.Document.TextData, DrawData = task.Document.DrawData,
                                        IsAddendum = task.Document.IsAddendum, Status = (DocumentStatus)task.Document.Status
                                    } : null,
                                    Review = task.Review != null ? new QualityReview
                                    {
                                        Score = (QualityRating)task.Review.Score, TechnicianId = task.Review.TechnicianId,
                                        Feedback = task.Review.Feedback
                                    } : null,
                                    AudioDuration = task.Audio != null ? task.Audio.Duration : 0
                                }, stream, task.Audio != null ? task.Audio.FilePath : null);
                            TaskFinished(task);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("ERROR finish procedures", ex);
                            error = true;
                        }
                    }
                    else if (_currentTask is TaskReview)
                    {
                        try
                        {
                            TaskReview task = _currentTask as TaskReview;
                            // A review task without review data is copied to Errors and, with
                            // error left false, dropped from the queue.
                            if (task.Review != null)
                            {
                                Logger.LogInfo("Process task: " + _currentTask.ClientId.ToString() + "-" + _currentTask.EncounterId.ToString() +
                                    " (" + _currentTask.TaskId + ") rating " + task.Review.Score + ", procedures " + string.Join(",", task.ProcedureIds));

                                ProviderManager.DataAccess.SetQualityRating(user.AccessParam,
                                    task.ProcedureIds, new QualityReview
                                    {
                                        Score = (QualityRating)task.Review.Score, TechnicianId = task.Review.TechnicianId,
                                        Feedback = task.Review.Feedback
                                    });
                            }
                            else
                            {
                                Logger.LogInfo("Can't find review data in a task");
                                SaveErrorTask(_currentTask);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("ERROR set review", ex);
                            error = true;
                        }
                    }

                    // Closes the file handle or frees the memory buffer before the task can be
                    // retried on a later pass.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }

                    // The task is always removed; on failure it is re-added at the end with a new
                    // retry time, so it queues behind the others. Saving inside the same write
                    // lock keeps the file in step with the list.
                    _listLocker.EnterWriteLock();
                    _taskList.Remove(_currentTask);

                    if (error) {
                        _currentTask.NextAtempt = DateTime.Now.AddMinutes(5);
                        _taskList.Add(_currentTask);
                    }

                    SaveTasks();
                    _listLocker.ExitWriteLock();
                    _currentTask = null;
                }
                else {
                    // Waits at most ten seconds, so a login or a passed retry time is noticed even
                    // without a signal.
                    _taskEvent.WaitOne(10000);
                }
                // Leaves right after a task when Stop cleared the flag, without waiting again.
                if (!_isThreadWorking) break;
            }
        }

        /// <summary>
        /// Builds the name from ClientId padded to four digits and EncounterId, adding a counter
        /// until the name is free. For client 7, encounter 123, it tries 0007_123.error, then
        /// 0007_123_1.error. The task is written without _jsonSettings. A write failure is
        /// rethrown, and inside the worker that marks the task as failed and retries it.
        /// </summary>
        public void SaveErrorTask(TaskData taskData)
        {
            string taskDir = Path.Combine(_taskFileDir, "Errors");

            if (!Directory.Exists(taskDir))
            {
                Directory.CreateDirectory(taskDir);
            }

            string path;
            int attempt = 0;
            do
            {
                path = Path.Combine(taskDir, taskData.ClientId.ToString("0000") + "_" + taskData.EncounterId.ToString() + (attempt > 0 ? "_" + attempt.ToString() : "") + ".error");
                attempt++;
            } while (File.Exists(path));

            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(taskData));
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR Tasks save", ex);
                throw;
            }
        }

        /// <summary>
        /// Rewrites the whole list file, creating the folder if needed. In this class it is called
        /// while the write lock is held. On failure it logs and returns false, so the in-memory
        /// list is kept.
        /// </summary>
        public bool SaveTasks()
        {
            if (!Directory.Exists(_taskFileDir))
            {
                Directory.CreateDirectory(_taskFileDir);
            }

            try
            {
                File.WriteAllText(TaskFilePath, JsonConvert.SerializeObject(_taskList, _jsonSettings));
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR Tasks save", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the in-memory list with the file contents; a file holding JSON null leaves it
        /// empty. When parsing fails, the unreadable file is copied into Errors with a time-stamped
        /// name. This keeps it from being lost when the next SaveTasks overwrites it.
        /// </summary>
        public void LoadTasks()
        {
            _taskList.Clear();
            if (File.Exists(TaskFilePath))
            {
                bool error = false;
                try
                {
                    List<TaskData> list = JsonConvert.DeserializeObject<List<TaskData>>(File.ReadAllText(TaskFilePath), _jsonSettings);
                    if (list != null)
                    {
                        foreach (TaskData task in list)
                        {
                            _taskList.Add(task);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = true;
                    Logger.LogError("ERROR Tasks load", ex);
                }

                if (error)
                {
                    try
                    {
                        string taskDir = Path.Combine(_taskFileDir, "Errors");

                        if (!Directory.Exists(taskDir))
                        {
                            Directory.CreateDirectory(taskDir);
                        }

                        File.Copy(TaskFilePath, Path.Combine(taskDir, string.Format("error_{0}.list", DateTime.Now.ToString("yyyyMMdd_hhmmss"))));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("ERROR Tasks copy", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Counter appended to each TaskId so two tasks created within the same clock tick still
        /// get different ids.
        /// </summary>
        private int _taskId = 0;
        public void TaskAdd(int userId, TaskData task)
        {
            _listLocker.EnterWriteLock();
            _taskId++;
            // For client 12, user 5, encounter 300, the id is 12_5_300_<ticks in hex>_<counter>.
            task.TaskId = task.ClientId.ToString() + "_" + userId.ToString() + "_" + task.EncounterId.ToString() + "_" +
                          DateTime.Now.Ticks.ToString("X") + "_" + _taskId.ToString();

            if (task is TaskUploadFile)
            {
                // A new upload of a path replaces any queued upload of the same path, so only the
                // latest request for that file stays.
                _taskList.RemoveAll(t => t is TaskUploadFile && (t as TaskUploadFile).FilePath == (task as TaskUploadFile).FilePath);
            }

            _taskList.Add(task);
            SaveTasks();
            // Signals the worker so the new task is picked up without waiting out the ten-second
            // poll.
            _taskEvent.Set();
            _listLocker.ExitWriteLock();
        }

        /// <summary>
        /// Gathers procedure ids and addendum document ids from the client's queued finish tasks,
        /// using the read lock. Each list is created only when needed. The result is null when
        /// neither has entries, and duplicates are removed: tasks with procedures [1,2] and [2,3]
        /// give [1,2,3].
        /// </summary>
        public EnqueuedData GetEnqueuedData(int clientId)
        {
            List<int> procedures = null;
            List<int> addendums = null;
            _listLocker.EnterReadLock();
            foreach (var task in _taskList.Where(t => t.ClientId == clientId && t is TaskFinish).Cast<TaskFinish>())
            {
                if (task.ProcedureIds != null && task.ProcedureIds.Length > 0)
                {
                    if (procedures == null) procedures = new List<int>();
                    procedures.AddRange(task.ProcedureIds);
                }
                if (task.Document != null && task.Document.IsAddendum)
                {
                    if (addendums == null) addendums = new List<int>();
                    addendums.Add(task.Document.DocumentId.Value);
                }
            }
            _listLocker.ExitReadLock();

            if (procedures == null && addendums == null) return null;

            return new EnqueuedData
            {
                ProcedureIds = procedures != null ? procedures.Distinct().ToArray() : null,
                AddendumIds = addendums != null ? addendums.Distinct().ToArray() : null
            };
        }

        /// <summary>
        /// Copies sourceFile over destFile, creating the target folder when it has one. Paths equal
        /// apart from case skip the copy and still return true. Any failure is logged and gives
        /// false.
        /// </summary>
        public bool ReplaceFile(string sourceFile, string destFile)
        {
            try
            {
                if (!string.Equals(sourceFile, destFile, StringComparison.CurrentCultureIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(destFile);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    File.Copy(sourceFile, destFile, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("ERROR Replace file", ex);
                return false;
            }

            return true;
        }

        private bool _isDisposing = false;
        /// <summary>
        /// The flag makes repeated calls do nothing after the first one, which stops the worker and
        /// saves the queue.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposing) return;
            _isDisposing = true;

            Stop();
        }
    }
}
