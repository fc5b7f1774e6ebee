using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.Forms;
using DraneRia.Layout;
using DraneRia.ViewModels;
using NLog;

namespace DraneRia
{
    /// <summary>
    /// The viewer's way to the local provider: each call runs 004's StudyProviderServiceAccess off
    /// the UI thread and hands its result (or the error text) to a callback on the UI thread. It
    /// also polls the provider for the worklist and for the download states of the studies shown.
    /// </summary>
    public static class StudyProviderAsync
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static StudyProviderServiceAccess DataAccess { get; } = new StudyProviderServiceAccess();

        #region Call helpers

        /// <summary>
        /// Runs call on a worker thread; callback gets its result and null, or default and the
        /// error text, on the UI thread.
        /// </summary>
        public static void Run<T>(Func<T> call, Action<T, string> callback)
        {
            Task.Run(() =>
            {
                T result = default(T);
                string error = null;
                try
                {
                    result = call();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    error = e.Message;
                }
                if (callback != null)
                    OnUiThread(() => callback(result, error));
            });
        }

        private static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        #endregion

        #region Login

        /// <summary>
        /// The login string of the provider: name and password joined by U+0010, Base64 of the
        /// ASCII bytes.
        /// </summary>
        public static string GetLoginString(string userName, string password)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(userName + "\x0010" + password));
        }

        /// <summary>
        /// Logs in with a saved login string (autoLoginString) or with the name and password.
        /// The callback gets whether it was an automatic login and the result (null when the
        /// provider could not be reached).
        /// </summary>
        public static void Login(string autoLoginString, string userName, string password, string newAuthString, string twoFACode, bool twoFARemember, bool remindTomorrow,
            Action<bool, AuthenticateResult> callback)
        {
            bool autoLogin = !string.IsNullOrEmpty(autoLoginString);
            string authString = autoLogin ? autoLoginString : GetLoginString(userName, password);
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string os = Environment.OSVersion.ToString();
            Run(() => DataAccess.AuthenticateUser(autoLogin, authString, newAuthString, twoFACode, twoFARemember, remindTomorrow, version, os),
                (result, error) => callback(autoLogin, result));
        }

        /// <summary>
        /// The settings key under which the 2FA remember key of a user is kept.
        /// </summary>
        public static string Get2FAKey(string userName)
        {
            return "2FA_" + userName;
        }

        /// <summary>
        /// Turns two-factor authentication on (key) or off (null key); the callback gets the
        /// error text, null on success.
        /// </summary>
        public static void Set2FA(string key, string code, Action<string> callback)
        {
            Run(() => DataAccess.Set2FA(key, code), (ok, error) => callback(error ?? (ok ? null : "The code is not correct.")));
        }

        #endregion

        #region Worklist polling

        private static Thread _pollThread;
        private static readonly AutoResetEvent _pollEvent = new AutoResetEvent(false);
        private static volatile bool _pollStop;
        private static long _lastFlag;
        private static AutoFetchType _autoFetch = AutoFetchType.Unknown;
        private static UpdateIntervalEnum _updateInterval = UpdateIntervalEnum.Unknown;
        private static readonly List<DownloadInfoModel> _downloads = new List<DownloadInfoModel>();

        /// <summary>
        /// Time between two polls of the provider.
        /// </summary>
        private const int PollInterval = 5000;

        public static void StartWorkList()
        {
            if (_pollThread != null)
                return;
            // A new session (start or change of user) gets the whole worklist.
            Interlocked.Exchange(ref _lastFlag, 0);
            lock (_downloads)
                _downloads.Clear();
            _pollStop = false;
            _pollThread = new Thread(PollWorkList) { IsBackground = true, Name = "WorkList polling" };
            _pollThread.Start();
        }

        /// <summary>
        /// Ends the polling after its current round (it is not waited for: the round may be
        /// waiting for the UI thread that calls this).
        /// </summary>
        public static void StopWorkList()
        {
            _pollStop = true;
            _pollEvent.Set();
            _pollThread = null;
        }

        /// <summary>
        /// Asks the provider for the whole worklist at once.
        /// </summary>
        public static void RefreshWorkList()
        {
            Interlocked.Exchange(ref _lastFlag, 0);
            _pollEvent.Set();
        }

        private static void PollWorkList()
        {
            while (!_pollStop && _pollThread == Thread.CurrentThread)
            {
                try
                {
                    PingResult ping = DataAccess.PingProvider(Interlocked.Read(ref _lastFlag), _autoFetch, _updateInterval);
                    if (ping != null)
                    {
                        Interlocked.Exchange(ref _lastFlag, ping.LastUpdateTick);
                        _autoFetch = ping.AutoFetch;
                        _updateInterval = ping.WorklistUpdateMinutes;
                        if (!string.IsNullOrEmpty(ping.ConnectError))
                            _logger.Warn("Provider: " + ping.ConnectError);
                        if (ping.Worklist != null)
                        {
                            var worklist = ping.Worklist;
                            OnUiThread(() => AppManager.Instance.MainViewerModel.WorkList.UpdateList(worklist));
                        }
                    }
                    PollStatuses();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                _pollEvent.WaitOne(PollInterval);
            }
        }

        /// <summary>
        /// Updates the download states of the studies asked for and of the open encounter; the
        /// files of the open encounter's studies are read when they changed.
        /// </summary>
        private static void PollStatuses()
        {
            EncounterItemModel[] opened = null;
            List<DownloadInfoModel> infos;
            OnUiThreadWait(() =>
            {
                var current = AppManager.Instance.MainViewerModel.Current;
                opened = current != null ? current.EncounterList.ToArray() : new EncounterItemModel[0];
            });
            lock (_downloads)
            {
                _downloads.RemoveAll(t => t.State >= DownloadState.Ready || t.State == DownloadState.Failed);
                infos = _downloads.Concat(opened.Select(t => t.DownloadInfo)).Distinct().ToList();
            }
            if (infos.Count == 0)
                return;

            bool freeSpaceLimit;
            var states = DataAccess.GetEncounterStatuses(infos.Select(t => new DownloadEncounter { Id = t.EncounterId, HistoryReports = t.HistoryReports }).ToArray(),
                infos.All(t => t.RelevantOnly), out freeSpaceLimit);
            if (freeSpaceLimit)
                _logger.Warn("Provider reached its free space limit.");
            foreach (var state in states)
            {
                foreach (var encounter in opened.Where(t => t.Data.Id == state.EncounterId))
                {
                    // The file list is read while the study downloads and once more when it is
                    // complete.
                    List<ImageSeriesModel> files = null;
                    if (state.State == DownloadState.Downloading || state.State >= DownloadState.Ready && (encounter.Documents == null || encounter.DownloadInfo.State < DownloadState.Ready))
                        files = encounter.UpdateFilesAsync(DataAccess.GetEncounterFiles(state.EncounterId, state.HistoryReports));
                    var info = state;
                    OnUiThread(() => encounter.UpdateState(info, files));
                }
                foreach (var info in infos.Where(t => t.EncounterId == state.EncounterId))
                {
                    var s = state;
                    OnUiThread(() => info.SetFileInfo(s.State, s.FilesTotal, s.FilesReady));
                }
            }
        }

        private static void OnUiThreadWait(Action action)
        {
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        #endregion

        #region Studies

        /// <summary>
        /// Asks the provider to download studies (and the history given) to its cache; their
        /// states are then polled.
        /// </summary>
        public static void DownloadEncounters(DownloadInfoModel[] infos, DownloadEncounter[] historyItems)
        {
            foreach (var info in infos)
                info.SetState(DownloadState.Waiting);
            lock (_downloads)
                _downloads.AddRange(infos.Where(t => !_downloads.Contains(t)));
            var items = infos.Select(t => new DownloadEncounter { Id = t.EncounterId, HistoryReports = t.HistoryReports })
                .Concat(historyItems ?? new DownloadEncounter[0]).ToArray();
            Run(() => { DataAccess.DownloadEncounters(items); return true; }, (ok, error) =>
            {
                if (error != null)
                {
                    foreach (var info in infos)
                        info.SetState(DownloadState.Failed);
                }
                _pollEvent.Set();
            });
        }

        public static void SearchWorkList(int[] clinicIds, int[] modalityIds, ProcedureStatusEnum[] statuses, bool? isEmergency, string patStr, string refStr, string radStr, string techStr,
            int? teachingId, int? sharedId, DateTime? serviceDateFrom, DateTime? serviceDateTo, string accNo, int recordIndex, int recordCount, Action<RadiologyItem[], string> callback)
        {
            Run(() => DataAccess.GetSearchWorkList(clinicIds, modalityIds, statuses, isEmergency, patStr, refStr, radStr, techStr, teachingId, sharedId, serviceDateFrom, serviceDateTo, accNo, recordIndex, recordCount),
                callback);
        }

        public static void GetEncountersToSign(int recordIndex, int recordCount, Action<RadiologyItemReports[], string> callback)
        {
            Run(() => DataAccess.GetEncountersToSign(recordIndex, recordCount), callback);
        }

        public static void GetRadiologyEncounterArchive(int recordIndex, int recordCount, Action<RadiologyItemArchive[], string> callback)
        {
            Run(() => DataAccess.GetRadiologyEncounterArchive(recordIndex, recordCount), callback);
        }

        public static void SearchPeers(int[] clinicIds, int[] modalityIds, ProcedureStatusEnum[] statuses, bool? isEmergency, string patStr, string refStr, string radStr, string techStr,
            int? teachingId, int? sharedId, DateTime? serviceDateFrom, DateTime? serviceDateTo, string accNo, PeerFilterType peerFilter, PeerScore[] peerScores, int recordIndex, int recordCount,
            Action<PeerDataList, string> callback)
        {
            Run(() => DataAccess.GetPeerWorkList(clinicIds, modalityIds, statuses, isEmergency, patStr, refStr, radStr, techStr, teachingId, sharedId, serviceDateFrom, serviceDateTo, accNo,
                peerFilter, peerScores, recordIndex, recordCount), callback);
        }

        /// <summary>
        /// Saves the emergency status and teaching collection of an encounter.
        /// </summary>
        public static void SaveStatus(int encounterId, EncounterEmergencyStatus status, int? teachingId, Action<bool> callback)
        {
            Run(() => { DataAccess.SetEncounterAttributes(encounterId, status, teachingId); return true; }, (ok, error) => callback(ok));
        }

        public static void SetProcedureStatus(int[] procedureIds, ProcedureStatusEnum status, Action<bool> callback)
        {
            Run(() => { DataAccess.SetProcedureStatus(procedureIds, status); return true; }, (ok, error) => callback(ok));
        }

        /// <summary>
        /// Synchronous: the quality review window closes only when it was saved.
        /// </summary>
        public static bool SetQualityRating(int[] procedureIds, QualityReviewData review)
        {
            try
            {
                DataAccess.SetQualityRating(procedureIds, review);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Synchronous: finishes (dictated, signed, closed...) the procedures of the open
        /// encounter with its report, audio, note and quality review.
        /// </summary>
        public static bool FinishProcedures(string mp3File, int audioTime, int encounterId, int[] procedureIds, int[] documentIds, DraneRia.Layout.FinishState state, DocumentData document,
            DocumentStatus status, string note, QualityReviewData review)
        {
            try
            {
                DataAccess.FinishProcedures(audioTime, mp3File, null, encounterId, procedureIds, documentIds, (DraneRia.DataAccess.FinishState)(int)state, document ?? new DocumentData(), status, note, review);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Operation Error:\n" + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Signs documents; the callback gets the new file states (null on failure) and exData.
        /// </summary>
        public static void SetDocumentStatus(int[] documentIds, DocumentStatus status, object exData, Action<FileSpec[], object> callback)
        {
            Run(() => DataAccess.SetDocumentStatus(documentIds, status), (files, error) => callback(files, exData));
        }

        public static void SetAddendumCancel(int documentId, int encounterId, RadiologyItemModel nextItem, Action<bool, int, int, RadiologyItemModel> callback)
        {
            Run(() => DataAccess.SetAddendumCancel(documentId), (ok, error) => callback(ok, encounterId, documentId, nextItem));
        }

        public static void SetPeerStatuses(int[] procedureIds, PeerStatus status, Action<PeerListItem[]> callback)
        {
            Run(() => DataAccess.SetPeerStatuses(procedureIds, status), (items, error) => callback(items));
        }

        public static void SetPeerReviewer(int[] procedureIds, int? reviewerId, Action<PeerListItem[]> callback)
        {
            Run(() => DataAccess.SetPeerReviewer(procedureIds, reviewerId), (items, error) => callback(items));
        }

        public static void AddEncounterNote(int encounterId, string text, Action<EncounterNote> callback)
        {
            Run(() => DataAccess.AddEncounterNote(encounterId, text), (note, error) => callback(note));
        }

        public static void DeleteEncounterNote(int encounterId, int noteId, Action<bool> callback)
        {
            Run(() => { DataAccess.DeleteEncounterNote(noteId); return true; }, (ok, error) => callback(ok));
        }

        /// <summary>
        /// Clears the provider's cache (all data, or the downloaded files only).
        /// </summary>
        public static void ClearCache(bool allData, Action<bool> callback)
        {
            Run(() => { DataAccess.ClearCache(allData); return true; }, (ok, error) => callback(ok));
        }

        #endregion
    }
}
