/*
 * Serves the viewer's service contract: most calls take a serialized request, turn it into a
 * request object with Read, and answer with Write. Calls about the worklist, downloads and uploads
 * go to the processors held by ProviderManager. The other calls post to or fetch from the cloud
 * through DataAccess with the signed-in user's AccessParam, and then often refresh local state by
 * signalling the worklist, fetching it again or downloading an encounter again. Every cloud call
 * other than the login reads User, which throws until AuthenticateUser has set a user. Each Async
 * member runs its plain counterpart on a thread-pool task.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ObnoRa.Client.Classes;
using RE = Radiology.Entities;
using Contract = ObnoRa.Client.ProviderReference.ProviderHost;

namespace ObnoRa.Source
{
    /// <summary>
    /// The WCF service the viewer calls (contract ProviderHost of ObnoRa.Client.ProviderReference,
    /// JSON bytes of ObnoRa.Client.Classes in and out). The worklist, downloads and uploads are
    /// served by the processors; the other calls are handed on to the cloud for the signed-in user.
    /// </summary>
    public class ProviderHost : Contract
    {
        /// <summary>
        /// Both directions go through ContractSerialization, so a request read here and a response
        /// written by Write use the same format.
        /// </summary>
        private static T Read<T>(byte[] request)
        {
            return ContractSerialization.DeserializeObject<T>(request);
        }

        private static byte[] Write(object value)
        {
            return ContractSerialization.SerializeObject(value);
        }

        /// <summary>
        /// Each read asks ProviderManager again and throws InvalidOperationException while no one
        /// is logged in; methods that copy it into a local build all their fields from that one
        /// user object.
        /// </summary>
        private static LoggedUser User
        {
            get
            {
                var user = ProviderManager.CurrentUser;
                if (user == null)
                    throw new InvalidOperationException("No user is logged in");
                return user;
            }
        }

        /// <summary>
        /// The cloud calls below pass User.AccessParam, which carries the server URL and auth
        /// string stored at login.
        /// </summary>
        private static DataAccess Cloud => ProviderManager.DataAccess;

        /// <summary>
        /// Builds the paging query appended after "?" to a cloud endpoint; a null range gives
        /// "index=0&amp;count=0", and RecordIndex 40 with RecordCount 20 gives
        /// "index=40&amp;count=20".
        /// </summary>
        private static string Range(SearchRange range)
        {
            return "index=" + (range?.RecordIndex ?? 0) + "&count=" + (range?.RecordCount ?? 0);
        }

        /// <summary>
        /// Logs in at the cloud. A login sets the user (worklist, downloads, uploads and the file
        /// key start for them); a refusal comes back as LoginError and ServiceMessage, and an
        /// unreachable cloud as the connect error the pings report.
        /// </summary>
        public byte[] AuthenticateUser(byte[] request)
        {
            var data = Read<AuthenticateRequest>(request);
            RE.LoginResponse response;
            RE.LoginErrorResponse error;
            // Only the login call is guarded: a thrown exception records its base message as the
            // connect error, which PingProvider later returns as Error, and the answer carries
            // only that message, with no user set.
            try
            {
                response = Cloud.Login(new RE.LoginRequest
                {
                    AutoLogin = data.AutoLogin,
                    AuthString = data.AuthString,
                    // The cloud takes the code Base64-encoded (as 001 sends it); the viewer hands it on as typed.
                    TwoFACode = string.IsNullOrEmpty(data.TwoFACode) ? data.TwoFACode : Convert.ToBase64String(Encoding.ASCII.GetBytes(data.TwoFACode)),
                    TwoFARemember = data.TwoFARemember,
                    NewAuthString = data.NewAuthString,
                    RemindTomorrow = data.RemindTomorrow,
                    ClientVersion = data.ViewerVersion,
                    MachineName = Environment.MachineName,
                    OsVersion = data.OSVersion
                }, out error);
            }
            catch (Exception ex)
            {
                Logger.LogError("AuthenticateUser", ex);
                ProviderManager.SetConnectError(ex.GetBaseException().Message);
                return Write(new AuthenticateResult { ServiceMessage = ex.GetBaseException().Message });
            }
            // A response without a User counts as a refusal: LoginError is the error's code cast
            // to int, or 0 when the cloud gave no error object, and the message and update URL
            // come from the same error when present.
            if (response == null || response.User == null)
                return Write(new AuthenticateResult
                {
                    LoginError = error == null ? 0 : (int)error.Code,
                    ServiceMessage = error?.Message,
                    WebUrl = error?.UpdateUrl
                });

            // The user must be set before the result is written, because the calls that follow
            // read User; the key from the response is handed over together with it.
            ProviderManager.SetCurrentUser(new LoggedUser
            {
                UserId = response.User.UserId,
                UserName = response.User.UserName,
                ClientId = response.User.ClientId,
                StaffId = response.User.StaffId,
                AccessParam = new AccessParam { ServerUrl = response.ServerUrl, AuthString = response.AuthString }
            }, response.Key);
            // The key goes back as its ASCII bytes, or as null when the cloud sent none or an
            // empty one; Prefix is read from the shared Crypto instance.
            return Write(new AuthenticateResult
            {
                User = DataTranslator.Convert<AuthenticatedUser>(response.User),
                WebUrl = response.WebUrl,
                AuthString = response.AuthString,
                Key = string.IsNullOrEmpty(response.Key) ? null : Encoding.ASCII.GetBytes(response.Key),
                Prefix = Crypto.Instance.Prefix,
                Dictionaries = DataTranslator.Convert<Dictionaries>(response.Dictionaries),
                TwoFARememberKey = response.TwoFARememberKey,
                ClientConfiguration = response.ClientConfiguration
            });
        }

        public bool Set2FA(byte[] request)
        {
            // The stored auth string is sent in the request body as well as in the AccessParam
            // used for the call.
            var data = Read<AuthenticateSet2FA>(request);
            return Cloud.Set2FA(User.AccessParam, new RE.Set2FARequest { AuthString = User.AccessParam.AuthString, Key = data.Key, Code = data.Code });
        }

        /// <summary>
        /// Takes the viewer's polling and auto-download settings (Unknown keeps the provider's) and
        /// answers the worklist when it was fetched after the viewer's last tick.
        /// </summary>
        public byte[] PingProvider(byte[] request)
        {
            var data = Read<PingProviderRequest>(request);
            // Unknown means the viewer asks for no change; only a different value is stored, and a
            // new auto-fetch mode restarts the download processor.
            if (data.AutoFetch != AutoFetchType.Unknown && data.AutoFetch != ConfigManager.AutoFetch)
            {
                ConfigManager.AutoFetch = data.AutoFetch;
                ProviderManager.ProcessorDownload.RestartDownload();
            }
            // A new polling interval is stored and the worklist processor is signalled rather than
            // waiting for its old interval.
            if (data.WorklistUpdateMinutes != UpdateIntervalEnum.Unknown && data.WorklistUpdateMinutes != ConfigManager.WorklistUpdateMinutes)
            {
                ConfigManager.WorklistUpdateMinutes = data.WorklistUpdateMinutes;
                ProviderManager.ProcessorWorklist.SignalUpdate();
            }
            var tick = ProviderManager.ProcessorWorklist.LastWorklistTick;
            WorklistData worklist = null;
            // The worklist is sent only when the viewer's UpdateFlag differs from the processor's
            // tick: with both at 5 Worklist stays null, and with the tick at 6 the whole local
            // list is translated and sent.
            if (tick != data.UpdateFlag)
            {
                var local = ProviderManager.ProcessorWorklist.GetWorkListData();
                // With no local worklist yet, Worklist stays null even though the ticks differ.
                if (local != null)
                    worklist = new WorklistData
                    {
                        Worklist = local.Worklist.Select(DataTranslator.LocalToService).ToArray(),
                        Staffs = local.Staffs
                    };
            }
            // The settings returned are the ones in effect after any change made above, and
            // LastUpdateTick is the tick the comparison used.
            return Write(new PingProviderResponse
            {
                Worklist = worklist,
                LastUpdateTick = tick,
                AutoFetch = ConfigManager.AutoFetch,
                WorklistUpdateMinutes = ConfigManager.WorklistUpdateMinutes,
                Error = ProviderManager.ConnectError
            });
        }

        /// <summary>
        /// Fills the filter passed in and returns that same object, so a derived filter such as
        /// PeerFilterEx can be filled and cast back; a null status list stays null, else each
        /// status is cast.
        /// </summary>
        private static RE.SearchFilter Filter(SearchRequest data, RE.SearchFilter filter)
        {
            filter.FromDate = data.ServiceDateFrom;
            filter.ToDate = data.ServiceDateTo;
            filter.Statuses = data.ProcedureStatuses?.Select(t => (RE.ProcedureStatus)t).ToArray();
            filter.ClinicIds = data.ClinicIds;
            filter.ModalityIds = data.ModalityIds;
            filter.PatStr = data.Patient;
            filter.RefStr = data.Referrer;
            filter.RadStr = data.Radiologist;
            filter.TechStr = data.Technician;
            filter.IsEmergencyCase = data.IsEmergency;
            filter.TeachingCollectionId = data.TeachingId;
            filter.SharedId = data.SharedId;
            filter.AccessionNumber = data.AccessionNumber;
            return filter;
        }

        public byte[] GetSearchList(byte[] request)
        {
            var data = Read<SearchRequest>(request);
            // The filter is posted to the Search endpoint with the paging query; the encounters
            // are converted with the user's StaffId, and a null Data gives the staff conversion a
            // null.
            var result = Cloud.Post<RE.SearchListData>(User.AccessParam, "Search?" + Range(data.Range), Filter(data, new RE.SearchFilter()));
            return Write(new SearchListData
            {
                Worklist = DataTranslator.WebToLocal(result.Data, result.EncounterIds, User.StaffId),
                Staffs = DataTranslator.WebToLocal(result.Data?.Staffs)
            });
        }

        public byte[] GetPeerList(byte[] request)
        {
            var data = Read<PeerRequest>(request);
            // The cast holds because Filter returns the object it was given, here a new
            // PeerFilterEx.
            var filter = (RE.PeerFilterEx)Filter(data, new RE.PeerFilterEx());
            filter.PeerFilterType = (RE.PeerFilterType)data.PeerFilter;
            filter.PeerScores = data.PeerScores?.Select(t => (RE.PeerScore)t).ToArray();
            var result = Cloud.Post<RE.PeerListData>(User.AccessParam, "GetPeerList?" + Range(data.Range), filter);
            // The worklist part is built from the encounter ids of the peer items, so the items
            // and their encounters come back in one answer.
            return Write(new PeerListData
            {
                Worklist = DataTranslator.WebToLocal(result.Data, result.Items?.Select(t => t.EncounterId), User.StaffId),
                PeerList = DataTranslator.Convert<PeerListItem[]>(result.Items),
                Staffs = DataTranslator.WebToLocal(result.Data?.Staffs)
            });
        }

        public byte[] GetArchiveList(byte[] request)
        {
            // The request body of this call is the SearchRange itself, used only for the paging
            // query of a GET.
            var result = Cloud.Get<RE.ArchiveListData>(User.AccessParam, "GetArchiveList?" + Range(Read<SearchRange>(request)));
            return Write(new ArchiveListData
            {
                Worklist = DataTranslator.WebToLocal(result.Data, result.Items?.Select(t => t.EncounterId), User.StaffId),
                ArchiveList = DataTranslator.Convert<ArchiveListItem[]>(result.Items),
                Staffs = DataTranslator.WebToLocal(result.Data?.Staffs)
            });
        }

        public byte[] GetSignList(byte[] request)
        {
            // Same shape as the archive list, with the encounter ids given by the cloud beside the
            // documents to sign.
            var result = Cloud.Get<RE.SignListData>(User.AccessParam, "GetSignList?" + Range(Read<SearchRange>(request)));
            return Write(new SignListData
            {
                Worklist = DataTranslator.WebToLocal(result.Data, result.EncounterIds, User.StaffId),
                SignList = DataTranslator.Convert<SignDocument[]>(result.Documents),
                Staffs = DataTranslator.WebToLocal(result.Data?.Staffs)
            });
        }

        public byte[] SetPeerStatus(byte[] request)
        {
            var data = Read<SetPeerStatusRequest>(request);
            // The cloud's answer is converted to the contract's UpdatePeerResponse and serialized
            // as is; no local state is changed.
            return Write(DataTranslator.Convert<UpdatePeerResponse>(Cloud.Post<RE.UpdatePeerResponse>(User.AccessParam, "SetPeerStatuses",
                new RE.SetPeerStatusesRequest { ProcedureIds = data.ProcedureIds, Status = data.Status })));
        }

        public byte[] SetPeerReviewer(byte[] request)
        {
            var data = Read<SetPeerReviewerRequest>(request);
            return Write(DataTranslator.Convert<UpdatePeerResponse>(Cloud.Post<RE.UpdatePeerResponse>(User.AccessParam, "SetPeerReviewer",
                new RE.SetPeerReviewerRequest { ProcedureIds = data.ProcedureIds, ReviewerId = data.ReviewerId })));
        }

        public byte[] SetPeerScore(byte[] request)
        {
            // The request is an array of peer items, converted element by element to the cloud
            // type and posted whole.
            return Write(DataTranslator.Convert<UpdatePeerResponse>(Cloud.Post<RE.UpdatePeerResponse>(User.AccessParam, "SetPeerScore",
                DataTranslator.Convert<RE.PeerListItem[]>(Read<PeerListItem[]>(request)))));
        }

        /// <summary>Download states of the encounters, completed once their history is downloaded too.</summary>
        public byte[] GetEncounterStatuses(byte[] request)
        {
            var data = Read<StatusesRequest>(request);
            // A null encounter list is read as empty; the states from the download processor are
            // then handed to FillHistoryStatus with RelevantOnly before they are written.
            var states = ProviderManager.ProcessorDownload.GetFileStatuses(data.Encounters ?? new DownloadEncounter[0]);
            ProviderManager.ProcessorWorklist.FillHistoryStatus(states, data.RelevantOnly);
            return Write(new GetEncounterStatusesResponse
            {
                States = states,
                ReachedFreeSpaceLimit = ProviderManager.ProcessorDownload.ReachedFreeSpaceLimit
            });
        }

        public byte[] GetEncounterFiles(byte[] request)
        {
            var data = Read<GetEncounterFilesRequest>(request);
            // When the download processor knows no such encounter, the null-conditional makes the
            // answer a serialized null.
            return Write(ProviderManager.ProcessorDownload.GetEncounterFiles(data.EncounterId, data.HistoryReports)?.Encounter.FilesData);
        }

        /// <summary>
        /// Saves a document at the cloud and answers its id; a saved addendum takes the place of its
        /// request, and the encounter's files are fetched again when asked.
        /// </summary>
        public int SaveDocument(byte[] request)
        {
            var data = Read<SaveDocumentRequest>(request);
            var id = Cloud.Post<int>(User.AccessParam, "SaveDocument", new RE.SaveDocumentRequest
            {
                DocumentId = data.DocumentId,
                FormId = data.FormId,
                TextData = data.TextData,
                DrawData = data.DrawData,
                IsWorksheet = data.IsWorksheet,
                IsAddendum = data.IsAddendum,
                Status = (RE.DocumentStatus)data.Status,
                ProcedureIds = data.ProcedureIds,
                EncounterId = data.EncounterId
            });
            // Only an addendum that already had a document id is passed on, with its old id and
            // the id the cloud answered.
            if (data.IsAddendum && data.DocumentId.HasValue)
                ProviderManager.ProcessorWorklist.UpdateAddendumRequest(data.DocumentId.Value, id);
            // UpdateEncounterFiles asks for the encounter to be downloaded again after the save,
            // so the viewer can see the new document.
            if (data.UpdateEncounterFiles)
                ProviderManager.RedownloadEncounter(data.EncounterId, true);
            return id;
        }

        /// <summary>
        /// Queues the finish (report, audio, review) for upload; the finished encounter leaves the
        /// worklist and its worklist downloads at once.
        /// </summary>
        public void FinishProcedures(byte[] request)
        {
            var data = Read<FinishProceduresRequest>(request);
            var user = User;
            // The finish is queued under the user's id rather than sent here; an audio item with
            // an empty or missing file path is sent as null.
            ProviderManager.ProcessorUpload.TaskAdd(user.UserId, new TaskFinish
            {
                ClientId = user.ClientId,
                UserId = user.UserId,
                EncounterId = data.EncounterId,
                ProcedureIds = data.ProcedureIds,
                ProcedureStatus = data.Status,
                Document = data.Document,
                Audio = string.IsNullOrEmpty(data.AudioData?.FilePath) ? null : data.AudioData,
                Note = data.Note,
                SignedDocumentIds = data.SignedDocumentIds,
                Review = data.Review
            });
            // Removal happens after the task is queued; a null procedure list is read as empty,
            // and a null result means nothing left the worklist, so no files are removed.
            var removed = ProviderManager.ProcessorWorklist.RemoveEncounters(data.ProcedureIds ?? new int[0], data.Document);
            if (removed != null)
                ProviderManager.ProcessorDownload.RemoveWorklistFiles(removed);
        }

        public void SetProcedureStatus(byte[] request)
        {
            var data = Read<SetProcedureStatusRequest>(request);
            // The cloud's bool answer is not used; the worklist processor is then signalled to
            // fetch a list that shows the new status.
            Cloud.Post<bool>(User.AccessParam, "SetProcedureStatus",
                new RE.ProcedureStatusRequest { ProcedureIds = data.ProcedureIds, Status = (RE.ProcedureStatus)data.Status });
            ProviderManager.ProcessorWorklist.SignalUpdate();
        }

        public void SetQualityRating(byte[] request)
        {
            var data = Read<SetQualityRatingRequest>(request);
            var user = User;
            // Only a review task is queued; unlike FinishProcedures, the worklist and its
            // downloads are left as they are.
            ProviderManager.ProcessorUpload.TaskAdd(user.UserId, new TaskReview
            {
                ClientId = user.ClientId,
                UserId = user.UserId,
                EncounterId = data.EncounterId,
                ProcedureIds = data.ProcedureIds,
                Review = data.Review
            });
        }

        public void DownloadEncounters(byte[] request)
        {
            // The requested encounters are handed to the download processor as its top items.
            ProviderManager.ProcessorDownload.SetDownloadTop(Read<DownloadEncountersRequest>(request).Items);
        }

        public void RemoveDownload(byte[] request)
        {
            // Deletes the downloaded files of the listed encounters through the download
            // processor.
            ProviderManager.ProcessorDownload.RemoveDownloadFiles(Read<DownloadEncountersRequest>(request).Items);
        }

        public void UpdateEncounter(byte[] request)
        {
            var data = Read<UpdateEncounterRequest>(request);
            // The cloud is updated first; if the post throws, the local worklist attributes below
            // are left unchanged.
            Cloud.Post<bool>(User.AccessParam, "UpdateEncounter", new RE.UpdateEncounterRequest
            {
                EncounterId = data.EncounterId,
                EmergencyStatus = (RE.EmergencyStatus)data.EmergencyStatus,
                TeachingCollectionId = data.TeachingCollectionId
            });
            ProviderManager.ProcessorWorklist.UpdateEncounterAttributes(data.EncounterId, data.EmergencyStatus, data.TeachingCollectionId);
        }

        /// <summary>Signs (or otherwise sets) documents; their encounters fetch the new files.</summary>
        public byte[] SetDocumentStatus(byte[] request)
        {
            var data = Read<SetDocumentStatusRequest>(request);
            var user = User;
            var result = Cloud.Post<RE.SetDocumentStatusResponse>(user.AccessParam, "SetDocumentStatus",
                new RE.SetDocumentStatusRequest { DocumentIds = data.DocumentIds, Status = (RE.DocumentStatus)data.Status });
            // A missing document list is read as empty, and the radiologist is passed to each
            // conversion as a one-element array, or as null when the cloud gave none.
            var documents = (result.Documents ?? new RE.DocumentData[0])
                .Select(t => DataTranslator.WebToLocal(t, user.ClientId, result.Radiologist == null ? null : new[] { result.Radiologist })).ToArray();
            // Distinct makes each encounter download once, even when several of the documents
            // belong to it.
            foreach (var encounterId in documents.Select(t => t.FileEncounterId).Distinct())
                ProviderManager.RedownloadEncounter(encounterId, true);
            return Write(documents);
        }

        public void SetEncounterParked(byte[] request)
        {
            var data = Read<SetEncounterParkedRequest>(request);
            // After parking, the whole worklist is fetched again, since parked encounters change
            // what it holds.
            Cloud.Post<bool>(User.AccessParam, "SetEncounterParked", new RE.SetEncounterParkedRequest { EncounterIds = data.EncounterIds, IsParked = data.IsParked });
            ProviderManager.ProcessorWorklist.UpdateWorkList();
        }

        public void SetEncounterAssigned(byte[] request)
        {
            var data = Read<SetEncounterAssignedRequest>(request);
            // Assignment to a key or shared team is posted, and the worklist is then fetched
            // again.
            Cloud.Post<bool>(User.AccessParam, "SetEncounterAssigned", new RE.SetEncounterAssignedRequest
            {
                EncounterIds = data.EncounterIds,
                KeyId = data.KeyId,
                IsSharedTeam = data.IsSharedTeam
            });
            ProviderManager.ProcessorWorklist.UpdateWorkList();
        }

        public byte[] SetEncounterUserWorklist(byte[] request)
        {
            var data = Read<SetEncounterUserWorklistRequest>(request);
            // The cloud answers the moved encounters; the worklist is fetched again and the answer
            // is converted with the user's StaffId.
            var result = Cloud.Post<RE.WorkListData>(User.AccessParam, "SetEncounterUserWorklist",
                new RE.SetEncounterUserWorklistRequest { EncounterIds = data.EncounterIds, BackToShared = data.BackToShared });
            ProviderManager.ProcessorWorklist.UpdateWorkList();
            return Write(new SetEncounterUserWorklistResponse
            {
                Items = DataTranslator.WebToLocal(result.Data, result.Items?.Select(t => t.EncounterId), User.StaffId),
                Staffs = DataTranslator.WebToLocal(result.Data?.Staffs)
            });
        }

        /// <summary>
        /// The viewer's annotation file replaces the cached one, then goes to the cloud (packed) by
        /// the upload queue, which deletes the viewer's copy once sent.
        /// </summary>
        public void UploadAnnotationFile(byte[] request)
        {
            var data = Read<UploadFileRequest>(request);
            var user = User;
            // The cached file must be replaced first; if that fails it throws and nothing is
            // queued for upload.
            if (!ProviderManager.ProcessorUpload.ReplaceFile(data.SourceFile, data.DestFile))
                throw new InvalidOperationException("Can't replace " + data.DestFile);
            // The task uploads the viewer's source file as a DICOM file packed with ToCompressed
            // set.
            ProviderManager.ProcessorUpload.TaskAdd(user.UserId, new TaskUploadFile
            {
                ClientId = user.ClientId,
                UserId = user.UserId,
                EncounterId = data.EncounterId,
                ProcedureIds = data.ProcedureIds,
                FilePath = data.SourceFile,
                FileType = FileType.Dicom,
                ToCompressed = true
            });
        }

        public byte[] AddEncounterNote(byte[] request)
        {
            var data = Read<AddEncounterNoteRequest>(request);
            // The cloud's note answer is converted to the contract type and written back.
            return Write(DataTranslator.Convert<AddEncounterNoteResponse>(Cloud.Post<RE.AddNoteResponse>(User.AccessParam, "AddNote",
                new RE.AddNoteRequest { EncounterId = data.EncounterId, Content = data.Content })));
        }

        public void DeleteNote(int noteId)
        {
            // The note id travels in the query string and the body is null; the cloud's bool
            // answer is not used.
            Cloud.Post<bool>(User.AccessParam, "DeleteNote?id=" + noteId, null);
        }

        public bool SetAddendumCancel(int documentId)
        {
            // Unlike DeleteNote, the cloud's bool answer is returned to the viewer.
            return Cloud.Post<bool>(User.AccessParam, "SetAddendumCancel?id=" + documentId, null);
        }

        /// <summary>
        /// Fetches one encounter; taken to the worklist, it joins the provider's worklist, else its
        /// fresh data updates the worklist item it is (or its patient).
        /// </summary>
        public byte[] CheckEncounter(byte[] request)
        {
            var data = Read<CheckEncounterRequest>(request);
            var user = User;
            // The bools are formatted by C# as "True" or "False", so encounter 12 taken to the
            // worklist asks for "CheckEncounter?encounterId=12&toWorklist=True&releaseToSharedId="
            // followed by the shared id.
            var result = Cloud.Post<RE.WorkListData>(user.AccessParam, "CheckEncounter?encounterId=" + data.EncounterId +
                "&toWorklist=" + data.ToWorklist + "&releaseToSharedId=" + data.ReleaseToSharedId, null);
            var part = DataTranslator.WebToLocal(result, user.StaffId);
            // The fetched part is merged into the worklist as a part, adding its items, when
            // ToWorklist is set; otherwise only existing items are updated with the fresh data.
            if (data.ToWorklist)
                ProviderManager.ProcessorWorklist.UpdateWorklistPart(part, user.ClientId);
            else
                ProviderManager.ProcessorWorklist.UpdateEncounters(part.Worklist, part.Staffs, user.ClientId);
            // The answer is the requested encounter picked out of the part; if the cloud sent back
            // no encounter with that id, Data is null and only the staffs go back.
            var item = part.Worklist.FirstOrDefault(t => t.Current.Id == data.EncounterId);
            return Write(new CheckEncounterResponse
            {
                Data = item == null ? null : DataTranslator.LocalToService(item),
                Staffs = part.Staffs
            });
        }

        /// <summary>Empties the store of the signed-in client, or of all clients, and fetches the worklist again.</summary>
        public void ClearCache(bool allData)
        {
            // For all clients 0 is passed and User is not read, so this works with no one logged
            // in; clearing one client's store needs a signed-in user.
            ProviderManager.ClearCache(allData ? 0 : User.ClientId);
        }

        // The contract's Task forms (the viewer calls the plain ones).
        public Task<byte[]> AuthenticateUserAsync(byte[] request) => Task.Run(() => AuthenticateUser(request));
        public Task<bool> Set2FAAsync(byte[] request) => Task.Run(() => Set2FA(request));
        public Task<byte[]> PingProviderAsync(byte[] request) => Task.Run(() => PingProvider(request));
        public Task<byte[]> GetSearchListAsync(byte[] request) => Task.Run(() => GetSearchList(request));
        public Task<byte[]> GetPeerListAsync(byte[] request) => Task.Run(() => GetPeerList(request));
        public Task<byte[]> GetArchiveListAsync(byte[] request) => Task.Run(() => GetArchiveList(request));
        public Task<byte[]> GetSignListAsync(byte[] request) => Task.Run(() => GetSignList(request));
        public Task<byte[]> SetPeerStatusAsync(byte[] request) => Task.Run(() => SetPeerStatus(request));
        public Task<byte[]> SetPeerReviewerAsync(byte[] request) => Task.Run(() => SetPeerReviewer(request));
        public Task<byte[]> SetPeerScoreAsync(byte[] request) => Task.Run(() => SetPeerScore(request));
        public Task<byte[]> GetEncounterStatusesAsync(byte[] request) => Task.Run(() => GetEncounterStatuses(request));
        public Task<byte[]> GetEncounterFilesAsync(byte[] request) => Task.Run(() => GetEncounterFiles(request));
        public Task<int> SaveDocumentAsync(byte[] request) => Task.Run(() => SaveDocument(request));
        public Task FinishProceduresAsync(byte[] request) => Task.Run(() => FinishProcedures(request));
        public Task SetProcedureStatusAsync(byte[] request) => Task.Run(() => SetProcedureStatus(request));
        public Task SetQualityRatingAsync(byte[] request) => Task.Run(() => SetQualityRating(request));
        public Task DownloadEncountersAsync(byte[] request) => Task.Run(() => DownloadEncounters(request));
        public Task RemoveDownloadAsync(byte[] request) => Task.Run(() => RemoveDownload(request));
        public Task UpdateEncounterAsync(byte[] request) => Task.Run(() => UpdateEncounter(request));
        public Task<byte[]> SetDocumentStatusAsync(byte[] request) => Task.Run(() => SetDocumentStatus(request));
        public Task SetEncounterParkedAsync(byte[] request) => Task.Run(() => SetEncounterParked(request));
        public Task SetEncounterAssignedAsync(byte[] request) => Task.Run(() => SetEncounterAssigned(request));
        public Task<byte[]> SetEncounterUserWorklistAsync(byte[] request) => Task.Run(() => SetEncounterUserWorklist(request));
        public Task UploadAnnotationFileAsync(byte[] request) => Task.Run(() => UploadAnnotationFile(request));
        public Task<byte[]> AddEncounterNoteAsync(byte[] request) => Task.Run(() => AddEncounterNote(request));
        public Task DeleteNoteAsync(int noteId) => Task.Run(() => DeleteNote(noteId));
        public Task<bool> SetAddendumCancelAsync(int documentId) => Task.Run(() => SetAddendumCancel(documentId));
        public Task<byte[]> CheckEncounterAsync(byte[] request) => Task.Run(() => CheckEncounter(request));
        public Task ClearCacheAsync(bool allData) => Task.Run(() => ClearCache(allData));
    }
}
