/*
 * Keeps an in-memory worklist of encounters and staff for the current user and refreshes it on a
 * background thread. MainThreadProc loops over GetWorkList, which fetches from
 * ProviderManager.DataAccess and merges the result through UpdateWorkListData. _resultEvent is
 * reset during each fetch so that WaitWorklist and UpdateWorkList can block until the fetch ends,
 * and _updateEvent wakes the loop early. Most lookups and edits take _worklistLock so they do not
 * interleave with the merges. Reset clears the data and then calls Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ObnoRa.Client;
using ObnoRa.Client.Classes;
using ObnoRa.Common;

namespace ObnoRa.Source
{
    public partial class ProcessorWorklist
    {
        /// <summary>
        /// The three lists start empty so callers can add to them without null checks. The private
        /// setters mean the lists themselves are never replaced from outside.
        /// </summary>
        internal class EncounterDownloadGroup
        {
            public EncounterDownloadGroup()
            {
                this.Current = new List<Encounter>();
                this.RelevantHistory = new List<Encounter>();
                this.OtherHistory = new List<Encounter>();
            }

            public List<Encounter> Current { get; private set; }
            public List<Encounter> RelevantHistory { get; private set; }
            public List<Encounter> OtherHistory { get; private set; }
        }

        /// <summary>
        /// DateTime.Now ticks of the last successful fetch; stays 0 until the first one succeeds.
        /// </summary>
        public long LastWorklistTick { get; private set; }

        private readonly object _worklistLock = new object();
        /// <summary>
        /// Stays null until the first merge. Every reader in this class checks for null and treats
        /// it as having no data.
        /// </summary>
        private List<WorkListItem> _worklist;
        private readonly List<Staff> _staffs = new List<Staff>();

        /// <summary>
        /// Signalled while no fetch is running. It starts signalled so that WaitWorklist returns at
        /// once before the thread has run.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _resultEvent = new System.Threading.ManualResetEvent(true);
        /// <summary>
        /// Auto-reset: each Set wakes the loop for one extra pass, and several Sets made before the
        /// loop waits collapse into one pass.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _updateEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Checked at the top of each loop pass. Stop clears it and then sets _updateEvent so that
        /// a waiting loop reaches that check.
        /// </summary>
        private bool _isThreadWorking;
        private System.Threading.Thread _mainThread;

        /// <summary>
        /// Held across the whole fetch-and-merge in GetWorkList. Because it is public, code outside
        /// this class can lock it to hold off a merge.
        /// </summary>
        public readonly object WorklistRequest = new object();

        public ProcessorWorklist()
        {
            this.LastWorklistTick = 0;
        }

        internal void Reset()
        {
            // Staff are cleared only together with a loaded worklist; before the first load,
            // _staffs is left as it is.
            lock (this._worklistLock)
            {
                if (this._worklist != null)
                {
                    this._worklist.Clear();
                    this._staffs.Clear();
                }
            }
            // Start returns at once if the thread is already running, so Reset on a running
            // processor only clears the data.
            Start();
        }

        public void WaitWorklist()
        {
            _resultEvent.WaitOne();
        }

        /// <summary>
        /// If no fetch is in progress, it marks one as pending and wakes the loop, then blocks
        /// until the loop sets _resultEvent after GetWorkList. If a fetch is already running, it
        /// just waits for that fetch. The loop must be running, since only the loop sets the event
        /// again.
        /// </summary>
        public void UpdateWorkList()
        {
            if (_resultEvent.WaitOne(0))
            {
                _resultEvent.Reset();
                _updateEvent.Set();
            }
            WaitWorklist();
        }

        /// <summary>
        /// Returns false when there is no user or when the web call or the translation throws; the
        /// exception is logged. Enqueued upload data for the user's client is taken before the lock
        /// and passed to the merge.
        /// </summary>
        private bool GetWorkList()
        {
            var user = ProviderManager.CurrentUser;
            if (null == user) return false;
            WorkListData data = null;
            var enqueuedData = ProviderManager.ProcessorUpload.GetEnqueuedData(user.ClientId);
            lock (this.WorklistRequest)
            {
                try
                {
                    data = DataTranslator.WebToLocal(ProviderManager.DataAccess.GetWorkList(user.AccessParam), user.StaffId);
                }
                catch (Exception e)
                {
                    Logger.LogError("GetWorkList", e);
                    return false;
                }

                UpdateWorkListData(data, false, enqueuedData);
                this.LastWorklistTick = DateTime.Now.Ticks;
            }
            return true;
        }

        /// <summary>
        /// Marks each matching procedure finished and drops the given document's addendum request.
        /// An item is removed only when all its procedures are locked and not shared and no
        /// addendum requests remain. For example, with ids {5} and an item whose procedure 6 is not
        /// locked, procedure 5 is finished but the item stays. Returns the removed
        /// current-encounter ids, or null rather than an empty array.
        /// </summary>
        public int[] RemoveEncounters(int[] procedureIds, DocumentData document)
        {
            List<WorkListItem> removeItems = new List<WorkListItem>();
            lock (this._worklistLock)
            {
                if (this._worklist != null)
                {
                    foreach (var item in this._worklist.Where(t => t.Current.EncounterData.Procedures.Any(p => procedureIds.Contains(p.Id))))
                    {
                        foreach (var p in item.Current.EncounterData.Procedures.Where(p => procedureIds.Contains(p.Id)))
                        {
                            p.Finish();
                        }

                        if (document != null && document.DocumentId.HasValue &&
                            item.Current.EncounterData.AddendumRequests != null)
                        {
                            if (item.Current.EncounterData.AddendumRequests.Any(t => t.Id == document.DocumentId.Value))
                            {
                                item.Current.EncounterData.AddendumRequests =
                                    item.Current.EncounterData.AddendumRequests.Where(t => t.Id != document.DocumentId.Value)
                                        .ToArray();
                                // An emptied array is turned back into null, because the removal
                                // check below tests for null.
                                if (item.Current.EncounterData.AddendumRequests.Length == 0)
                                    item.Current.EncounterData.AddendumRequests = null;
                            }
                        }

                        if (item.Current.EncounterData.Procedures.All(t => t.Locked && !t.Shared) &&
                            item.Current.EncounterData.AddendumRequests == null)
                            removeItems.Add(item);
                    }

                    // Items are removed after the scan, because removing from _worklist while it
                    // is being enumerated would throw.
                    foreach (WorkListItem task in removeItems)
                    {
                        this._worklist.Remove(task);
                    }
                }
            }

            if (!removeItems.Any())
                return null;

            return removeItems.Select(t => t.Current.Id).ToArray();
        }

        /// <summary>
        /// Does nothing if the loop is already running. Otherwise it starts a new thread, which
        /// fetches immediately.
        /// </summary>
        public void Start()
        {
            if (this._isThreadWorking)
                return;

            this._isThreadWorking = true;
            this._mainThread = new System.Threading.Thread(this.MainThreadProc);
            this._mainThread.Start();
        }

        /// <summary>
        /// Clears the flag and wakes the loop so it exits at its next check. If the thread has not
        /// ended within 5 seconds, for example because it is inside a fetch, it is aborted.
        /// </summary>
        public void Stop()
        {
            if (!this._isThreadWorking)
                return;

            this._isThreadWorking = false;
            this._updateEvent.Set();
            if (!this._mainThread.Join(5000))
                this._mainThread.Abort();
            this._mainThread = null;
        }

        public void SignalUpdate()
        {
            this._updateEvent.Set();
        }

        /// <summary>
        /// After more than 10 consecutive failures, or when updates are manual, the loop sleeps
        /// until signalled. Otherwise it waits the configured value in minutes after a success (5
        /// gives 300000 ms) or 30 seconds after a failure. Any success resets the failure count.
        /// </summary>
        private void MainThreadProc()
        {
            int countErr = 0;
            for (;;)
            {
                if (!this._isThreadWorking)
                    return;

                this._resultEvent.Reset();
                bool workflag = this.GetWorkList();
                this._resultEvent.Set();
                if (!workflag)
                    countErr++;
                else
                    countErr = 0;

                if (ConfigManager.WorklistUpdateMinutes == UpdateIntervalEnum.Manual || countErr > 10)
                {
                    this._updateEvent.WaitOne();
                }
                else
                {
                    this._updateEvent.WaitOne(
                        workflag ? (int) ConfigManager.WorklistUpdateMinutes*60*1000 : 30000);
                }
            }
        }

        /// <summary>
        /// Searches the current encounter and both histories of every item. An id found in several
        /// places is added once per occurrence, and the same objects held in the worklist are
        /// returned.
        /// </summary>
        public List<Encounter> FindEncounter(int[] encounterIds)
        {
            var result = new List<Encounter>();
            lock (this._worklistLock)
            {
                if (this._worklist != null)
                {
                    foreach (WorkListItem item in this._worklist)
                    {
                        if (encounterIds.Contains(item.Current.Id))
                            result.Add(item.Current);
                        result.AddRange(item.RelevantHistory.Where(t => encounterIds.Contains(t.Id)));
                        result.AddRange(item.OtherHistory.Where(t => encounterIds.Contains(t.Id)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when every encounter has FilesData and none of its files has DownloadStatus.None.
        /// An empty array counts as complete.
        /// </summary>
        private bool CheckFullDownload(Encounter[] encounters)
        {
            return encounters.FirstOrDefault(t => t.FilesData == null || t.FilesData.Files.FirstOrDefault(f => f.DownloadStatus == DownloadStatus.None) != null) == null;
        }

        /// <summary>
        /// Only entries in ProcessDownload are examined. An entry becomes Completed when its item's
        /// relevant history is fully downloaded and, unless relevantOnly is set, its other history
        /// is too. Ids not in the worklist are left unchanged.
        /// </summary>
        public void FillHistoryStatus(EncounterDownloadState[] list, bool relevantOnly)
        {
            lock (this._worklistLock)
            {
                if (this._worklist != null)
                {
                    foreach (EncounterDownloadState item in list.Where(t => t.State == DownloadState.ProcessDownload))
                    {
                        var worklist = this._worklist.FirstOrDefault(t => t.Current.Id == item.Id);
                        if (worklist == null)
                            continue;
                        if (!this.CheckFullDownload(worklist.RelevantHistory))
                            continue;
                        if (relevantOnly || this.CheckFullDownload(worklist.OtherHistory))
                            item.State = DownloadState.Completed;
                    }
                }
            }
        }

        /// <summary>
        /// Copies fresh data into the existing item while keeping the old history Encounter
        /// objects, and so their FilesData, for ids still present. Each matching old object gets
        /// the new EncounterData and replaces the new entry in data's array, which is then adopted,
        /// so histories absent from data are dropped. With checkFiles set, a changed FileCheckSum
        /// discards the current encounter's FilesData.
        /// </summary>
        private void UpdateEncounterInternal(WorkListItem current, WorkListItem data, bool checkFiles)
        {
            current.Patient = data.Patient;
            current.Current.EncounterData = data.Current.EncounterData;
            if (checkFiles && current.Current.FilesData != null && current.Current.FilesData.FileCheckSum != data.FileCheckSum)
            {
                current.Current.FilesData = null;
            }
            for (int i = 0; i < data.RelevantHistory.Length; i++)
            {
                var item = current.RelevantHistory.FirstOrDefault(t => t.Id == data.RelevantHistory[i].Id);
                if (item != null)
                {
                    item.EncounterData = data.RelevantHistory[i].EncounterData;
                    data.RelevantHistory[i] = item;
                }
            }
            current.RelevantHistory = data.RelevantHistory;
            for (int i = 0; i < data.OtherHistory.Length; i++)
            {
                var item = current.OtherHistory.FirstOrDefault(t => t.Id == data.OtherHistory[i].Id);
                if (item != null)
                {
                    item.EncounterData = data.OtherHistory[i].EncounterData;
                    data.OtherHistory[i] = item;
                }
            }
            current.OtherHistory = data.OtherHistory;
            current.FileCheckSum = data.FileCheckSum;
        }

        /// <summary>
        /// Items whose current encounter appears in the update get a full merge with the file check
        /// off. Other items only take the new patient when an update shares their patient id.
        /// Updates for encounters not in the worklist are ignored, while staff are merged even when
        /// the worklist is null.
        /// </summary>
        public void UpdateEncounters(WorkListItem[] encounterItems, Staff[] staffs, int clientId)
        {
            if ((encounterItems == null) || !encounterItems.Any())
                return;

            lock (this._worklistLock)
            {
                var enqueuedData = ProviderManager.ProcessorUpload.GetEnqueuedData(clientId);
                if (this._worklist != null)
                {
                    foreach (WorkListItem item in _worklist)
                    {
                        var worklistItem = encounterItems.FirstOrDefault(t => t.Current.Id == item.Current.Id);
                        if (worklistItem != null)
                        {
                            item.Patient = worklistItem.Patient;
                            enqueuedData?.CheckEncounter(worklistItem.Current.EncounterData);

                            this.UpdateEncounterInternal(item, worklistItem, false);
                            continue;
                        }

                        worklistItem = encounterItems.FirstOrDefault(t => t.Patient.Id == item.Patient.Id);
                        if (worklistItem != null)
                        {
                            item.Patient = worklistItem.Patient;
                        }
                    }
                }

                this.UpdateDictionaries(staffs);
            }
        }

        /// <summary>
        /// Renames each addendum request with the matching id across all current encounters; with
        /// no match, nothing changes.
        /// </summary>
        public void UpdateAddendumRequest(int documentId, int newId)
        {
            lock (this._worklistLock)
            {
                if (this._worklist == null)
                    return;
                foreach (var request in this._worklist
                    .Where(t => t.Current.EncounterData.AddendumRequests != null)
                    .SelectMany(t => t.Current.EncounterData.AddendumRequests))
                {
                    if (request.Id == documentId)
                        request.Id = newId;
                }
            }
        }

        /// <summary>
        /// Returns null before the first load. The array is a snapshot of the list, but it holds
        /// the same WorkListItem objects. Staff are copied after the lock is released.
        /// </summary>
        public WorkListData GetWorkListData()
        {
            WorkListData workListData = null;
            lock (this._worklistLock)
            {
                if (this._worklist != null)
                {
                    workListData = new WorkListData()
                    {
                        Worklist = this._worklist.ToArray()
                    };
                }
            }
            if (workListData != null)
            {
                workListData.Staffs = _staffs.ToArray();
            }

            return workListData;
        }

        /// <summary>
        /// Null or empty updates are ignored. Otherwise the update is merged with true, where
        /// GetWorkList passes false.
        /// </summary>
        public void UpdateWorklistPart(WorkListData updatePart, int clientId)
        {
            if (updatePart == null || updatePart.Worklist.Length == 0)
                return;

            this.UpdateWorkListData(updatePart, true, ProviderManager.ProcessorUpload.GetEnqueuedData(clientId));
        }

        /// <summary>
        /// The found encounters are changed after FindEncounter has released _worklistLock.
        /// </summary>
        public void UpdateEncounterAttributes(int encounterId, EmergencyStatusEnum emergencyStatus, int? teachingCollectionId)
        {
            var encounters = this.FindEncounter(new[] {encounterId});
            foreach (var encounter in encounters)
            {
                encounter.EncounterData.TeachingCollectionId = teachingCollectionId;
                encounter.EncounterData.EmergencyCase = emergencyStatus;
            }
        }

        /// <summary>
        /// Adds staff whose id is unknown and copies the name and phone fields onto existing
        /// entries, so existing Staff objects are updated in place. A null array is ignored, and
        /// staff are never removed here.
        /// </summary>
        private void UpdateDictionaries(Staff[] staffs)
        {
            if (staffs != null)
            {
                foreach (var src in staffs)
                {
                    var current = this._staffs.FirstOrDefault(t => t.Id == src.Id);
                    if (current == null)
                    {
                        this._staffs.Add(src);
                    }
                    else
                    {
                        current.FirstName = src.FirstName;
                        current.LastName = src.LastName;
                        current.NamePrefix = src.NamePrefix;
                        current.Phone = src.Phone;
                    }
                }
            }
        }
    }
}
