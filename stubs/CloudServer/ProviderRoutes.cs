// Stand-in for the product's cloud web API: the routes of the local provider service 006 ObnoRa
// (api/radiology/...: worklist, lists, encounter changes, file lists and files, uploads, finishing,
// quality rating; api/auth/Set2FA), computed from the store and changing it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OtpNet;
using Radiology.Entities;

namespace CloudServer
{
    public partial class CloudData
    {
        /// <summary>Study and other files of encounters (Content is Base64; Broken = the cloud fails to send it).</summary>
        public List<CloudFile> Files = new List<CloudFile>();
        /// <summary>Reports and worksheets (Content is the Base64 PDF).</summary>
        public List<CloudDocument> Documents = new List<CloudDocument>();
        /// <summary>What the provider's finish tasks sent, with the audio's name and size.</summary>
        public List<FinishRecord> Finished = new List<FinishRecord>();
        public List<SetQualityReviewRequest> Reviews = new List<SetQualityReviewRequest>();
        public List<PeerListItem> Peers = new List<PeerListItem>();
    }

    public class CloudFile
    {
        public long Id;
        public int ClientId;
        public int EncounterId;
        public FileType FileType;
        public string FileExt;
        public DateTime CreateDate;
        public int[] ProcedureIds;
        public string Content;
        public bool Broken;
        /// <summary>For uploads: the task and the name the provider sent.</summary>
        public string TaskId;
        public string FileName;
    }

    public class CloudDocument
    {
        public long Id;
        public int EncounterId;
        public FileType FileType;
        public DateTime CreateDate;
        public DocumentStatus SignStatus;
        public DateTime? StatusTime;
        public int? RadiologistId;
        public int[] ProcedureIds;
        public int FormId;
        public string TextData;
        public string DrawData;
        public string Content;
    }

    public class FinishRecord
    {
        public int UserId;
        public DateTime Date;
        public FinishTaskRequest Request;
        public string AudioFileName;
        public long AudioLength;
    }

    public partial class CloudStore
    {
        private const string Api = "api/radiology/";

        partial void MapProviderRoutes(WebApplication app)
        {
            app.MapPost("api/auth/Set2FA", (Set2FARequest r) => Set2FA(r));
            app.MapGet(Api + "GetWorkList", (HttpRequest h) => As(h, u => Ok(WorkList(u))));
            app.MapGet(Api + "GetEncounterFiles", (int encounterId, bool historyReports, HttpRequest h) =>
                As(h, u => Ok(EncounterFiles(u, encounterId, historyReports))));
            app.MapGet(Api + "GetFile", (int clientId, long id, bool isDocument, HttpRequest h) => As(h, u => GetFile(u, id, isDocument)));
            app.MapPost(Api + "Search", (SearchFilter f, int index, int count, HttpRequest h) => As(h, u => Ok(Search(f, index, count))));
            app.MapPost(Api + "GetPeerList", (PeerFilterEx f, int index, int count, HttpRequest h) => As(h, u => Ok(PeerList(u, f, index, count))));
            app.MapGet(Api + "GetArchiveList", (int index, int count, HttpRequest h) => As(h, u => Ok(ArchiveList(u, index, count))));
            app.MapGet(Api + "GetSignList", (int index, int count, HttpRequest h) => As(h, u => Ok(SignList(u, index, count))));
            app.MapPost(Api + "SetPeerStatuses", (SetPeerStatusesRequest r, HttpRequest h) =>
                As(h, u => Ok(UpdatePeers(r.ProcedureIds, p => p.Status = (PeerStatus)r.Status))));
            app.MapPost(Api + "SetPeerReviewer", (SetPeerReviewerRequest r, HttpRequest h) =>
                As(h, u => Ok(UpdatePeers(r.ProcedureIds, p => { p.ReviewerId = r.ReviewerId; p.Status = PeerStatus.Assigned; }))));
            app.MapPost(Api + "SetPeerScore", (PeerListItem[] r, HttpRequest h) => As(h, u => Ok(SetPeerScore(u, r))));
            app.MapPost(Api + "SaveDocument", (SaveDocumentRequest r, HttpRequest h) => As(h, u => Ok(SaveDocument(u, r))));
            app.MapPost(Api + "SetDocumentStatus", (SetDocumentStatusRequest r, HttpRequest h) => As(h, u => Ok(SetDocumentStatus(u, r))));
            app.MapPost(Api + "SetProcedureStatus", (ProcedureStatusRequest r, HttpRequest h) =>
                As(h, u => Ok(Procedures(r.ProcedureIds).All(p => { p.Status = r.Status; return true; }))));
            app.MapPost(Api + "UpdateEncounter", (UpdateEncounterRequest r, HttpRequest h) =>
                As(h, u => Ok(Encounters(new[] { r.EncounterId }).All(e => { e.EmergencyCase = r.EmergencyStatus; e.TeachingCollectionId = r.TeachingCollectionId; return true; }))));
            app.MapPost(Api + "SetEncounterParked", (SetEncounterParkedRequest r, HttpRequest h) =>
                As(h, u => Ok(Encounters(r.EncounterIds).All(e => { e.IsParked = r.IsParked; return true; }))));
            app.MapPost(Api + "SetEncounterAssigned", (SetEncounterAssignedRequest r, HttpRequest h) =>
                As(h, u => Ok(ProceduresOf(r.EncounterIds).All(p =>
                {
                    if (r.IsSharedTeam) { p.AssignedTeamId = r.KeyId; p.AssignedDoctorId = null; }
                    else p.AssignedDoctorId = r.KeyId;
                    return true;
                }))));
            app.MapPost(Api + "SetEncounterUserWorklist", (SetEncounterUserWorklistRequest r, HttpRequest h) => As(h, u =>
            {
                foreach (var p in ProceduresOf(r.EncounterIds))
                    p.AssignedDoctorId = r.BackToShared ? (int?)null : u.StaffId;
                return Ok(ListData(r.EncounterIds));
            }));
            // The provider sends releaseToSharedId empty when there is none (an int? would answer 400).
            app.MapPost(Api + "CheckEncounter", (int encounterId, bool toWorklist, string releaseToSharedId, HttpRequest h) => As(h, u =>
            {
                if (toWorklist)
                    foreach (var p in ProceduresOf(new[] { encounterId }))
                        p.AssignedDoctorId = u.StaffId;
                return Ok(ListData(new[] { encounterId }));
            }));
            app.MapPost(Api + "AddNote", (AddNoteRequest r, HttpRequest h) => As(h, u => Ok(AddNote(u, r))));
            app.MapPost(Api + "DeleteNote", (int id, HttpRequest h) => As(h, u =>
            {
                var notes = Data.Data.EncounterNotes ?? new EncounterNote[0];
                Data.Data.EncounterNotes = notes.Where(n => n.Id != id).ToArray();
                return Ok(notes.Length != Data.Data.EncounterNotes.Length);
            }));
            app.MapPost(Api + "SetAddendumCancel", (int id, HttpRequest h) => As(h, u =>
            {
                var requests = Data.Data.AddendumRequests ?? new AddendumRequest[0];
                Data.Data.AddendumRequests = requests.Where(a => a.Id != id).ToArray();
                return Ok(requests.Length != Data.Data.AddendumRequests.Length);
            }));
            app.MapPost(Api + "UploadFile", async (HttpRequest h) => await AsForm(h, (u, form) => Ok(Upload(u, form))));
            app.MapPost(Api + "FinishProcedures", async (HttpRequest h) => await AsForm(h, (u, form) => Ok(Finish(u, form))));
            app.MapPost(Api + "SetQualityRating", (SetQualityReviewRequest r, HttpRequest h) => As(h, u =>
            {
                Data.Reviews.Add(r);
                Console.WriteLine("SetQualityRating procedures " + string.Join(",", r.ProcedureIds ?? new int[0]) + ", score " + (int)r.Review.Score +
                                  ", technician " + r.Review.TechnicianId + ", feedback " + r.Review.Feedback);
                return Ok(true);
            }));
        }

        /// <summary>Runs the route for the user of the Authorization header, under the store's lock.</summary>
        private IResult As(HttpRequest http, Func<CloudUser, IResult> action)
        {
            lock (Sync)
            {
                var user = AuthUser(http);
                return user == null ? Error(401, "Authorization has been denied for this request.") : action(user);
            }
        }

        private async Task<IResult> AsForm(HttpRequest http, Func<CloudUser, IFormCollection, IResult> action)
        {
            var form = await http.ReadFormAsync();
            return As(http, u => action(u, form));
        }

        private IResult Set2FA(Set2FARequest request)
        {
            lock (Sync)
            {
                var user = FindUser(request.AuthString);
                if (user == null)
                    return Error(401, "Wrong user name or password.");
                // Without a key 2FA is turned off: the code is checked against the secret in use.
                var key = request.Key ?? user.TwoFASecret;
                if (string.IsNullOrEmpty(key) ||
                    !new Totp(Base32Encoding.ToBytes(key)).VerifyTotp(request.Code ?? "", out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                    return Ok(false);
                user.TwoFASecret = request.Key;
                return Ok(true);
            }
        }

        private IEnumerable<Encounter> Encounters(IEnumerable<int> ids)
        {
            return (Data.Data.Encounters ?? new Encounter[0]).Where(e => ids.Contains(e.Id)).ToList();
        }

        private IEnumerable<Procedure> Procedures(IEnumerable<int> ids)
        {
            return (Data.Data.Procedures ?? new Procedure[0]).Where(p => ids.Contains(p.Id)).ToList();
        }

        private IEnumerable<Procedure> ProceduresOf(IEnumerable<int> encounterIds)
        {
            return (Data.Data.Procedures ?? new Procedure[0]).Where(p => encounterIds.Contains(p.EncounterId)).ToList();
        }

        /// <summary>The records of the encounters (and, with history, of their patients' other encounters).</summary>
        private EncounterData Slice(IEnumerable<int> encounterIds, bool withHistory)
        {
            var d = Data.Data;
            var all = d.Encounters ?? new Encounter[0];
            var chosen = all.Where(e => encounterIds.Contains(e.Id)).ToList();
            if (withHistory)
                chosen = all.Where(e => chosen.Any(c => c.PatientId == e.PatientId)).ToList();
            var ids = chosen.Select(e => e.Id).ToArray();
            return new EncounterData
            {
                Encounters = chosen.ToArray(),
                Patients = (d.Patients ?? new Patient[0]).Where(p => chosen.Any(e => e.PatientId == p.Id)).ToArray(),
                Procedures = (d.Procedures ?? new Procedure[0]).Where(p => ids.Contains(p.EncounterId)).ToArray(),
                ProcedureReference = d.ProcedureReference,
                EncounterNotes = (d.EncounterNotes ?? new EncounterNote[0]).Where(n => ids.Contains(n.EncounterId)).ToArray(),
                AddendumRequests = (d.AddendumRequests ?? new AddendumRequest[0]).Where(a => ids.Contains(a.EncounterId)).ToArray(),
                Staffs = d.Staffs ?? new Staff[0],
            };
        }

        /// <summary>Changes whenever a file or document of the encounter is added or changes.</summary>
        private long CheckSum(int encounterId)
        {
            long sum = 17;
            foreach (var f in Data.Files.Where(f => f.EncounterId == encounterId))
                sum = sum * 31 + f.Id * 7 + f.CreateDate.Ticks;
            foreach (var d in Data.Documents.Where(d => d.EncounterId == encounterId))
                sum = sum * 31 + d.Id * 7 + (int)d.SignStatus + (d.StatusTime?.Ticks ?? 0);
            return sum;
        }

        private WorkListData ListData(IEnumerable<int> encounterIds)
        {
            return new WorkListData
            {
                Items = encounterIds.Select(id => new WorkListItem { EncounterId = id, FileCheckSum = CheckSum(id) }).ToArray(),
                Data = Slice(encounterIds, true),
            };
        }

        /// <summary>
        /// The user's worklist: encounters with a procedure waiting to be read (images attached or
        /// rejected by the reading physician) assigned to the user or to one of the user's teams.
        /// </summary>
        private WorkListData WorkList(CloudUser user)
        {
            var ids = (Data.Data.Procedures ?? new Procedure[0])
                .Where(p => p.Status == ProcedureStatus.ImagesAttached || p.Status == ProcedureStatus.ReadingPhysRejected)
                .Where(p => p.AssignedDoctorId == user.StaffId ||
                            (p.AssignedDoctorId == null && p.AssignedTeamId.HasValue && user.TeamIds.Contains(p.AssignedTeamId.Value)))
                .Select(p => p.EncounterId).Distinct().OrderBy(id => id).ToArray();
            return ListData(ids);
        }

        private DocumentData ToDocumentData(CloudDocument d)
        {
            return new DocumentData
            {
                Id = d.Id, FileType = d.FileType, CreateDate = d.CreateDate, SignStatus = d.SignStatus, StatusTime = d.StatusTime,
                RadiologistId = d.RadiologistId, EncounterId = d.EncounterId, ProcedureIds = d.ProcedureIds
            };
        }

        /// <summary>The encounter's files and documents; with history reports also the reports of the patient's other encounters.</summary>
        private FileListData EncounterFiles(CloudUser user, int encounterId, bool historyReports)
        {
            var encounter = (Data.Data.Encounters ?? new Encounter[0]).FirstOrDefault(e => e.Id == encounterId);
            var history = historyReports && encounter != null
                ? Data.Data.Encounters.Where(e => e.PatientId == encounter.PatientId && e.Id != encounterId).Select(e => e.Id).ToArray()
                : new int[0];
            return new FileListData
            {
                EncounterId = encounterId,
                Files = Data.Files.Where(f => f.EncounterId == encounterId && f.ClientId == user.ClientId).Select(f => new FileData
                {
                    Id = f.Id, FileType = f.FileType, CreateDate = f.CreateDate, FileExt = f.FileExt, EncounterId = f.EncounterId,
                    ProcedureIds = f.ProcedureIds
                }).ToArray(),
                Documents = Data.Documents.Where(d => d.EncounterId == encounterId ||
                                                      (history.Contains(d.EncounterId) && d.FileType == FileType.Report))
                    .Select(ToDocumentData).ToArray(),
                Staffs = Data.Data.Staffs ?? new Staff[0],
                FileCheckSum = CheckSum(encounterId),
            };
        }

        private IResult GetFile(CloudUser user, long id, bool isDocument)
        {
            var content = isDocument
                ? Data.Documents.FirstOrDefault(d => d.Id == id)?.Content
                : Data.Files.FirstOrDefault(f => f.Id == id && f.ClientId == user.ClientId && !f.Broken)?.Content;
            if (content == null)
                return Error(500, "The file can't be read.");
            return Results.Bytes(Convert.FromBase64String(content), "application/octet-stream");
        }

        private static bool Has(string value, params string[] fields)
        {
            return string.IsNullOrEmpty(value) || fields.Any(f => f != null && f.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        private string StaffName(int? id)
        {
            var s = (Data.Data.Staffs ?? new Staff[0]).FirstOrDefault(t => t.Id == id);
            return s == null ? null : s.FirstName + " " + s.LastName;
        }

        /// <summary>Encounters whose patient, procedures, dates and people match every given field (an empty list is no filter).</summary>
        private int[] Find(SearchFilter f)
        {
            var d = Data.Data;
            return (d.Encounters ?? new Encounter[0]).Where(e =>
            {
                var patient = (d.Patients ?? new Patient[0]).FirstOrDefault(p => p.Id == e.PatientId);
                var procedures = (d.Procedures ?? new Procedure[0]).Where(p => p.EncounterId == e.Id).ToArray();
                return Has(f.PatStr, patient?.FirstName, patient?.LastName, patient?.MedicalRecordNumber) &&
                       Has(f.RefStr, StaffName(e.StaffId)) &&
                       (string.IsNullOrEmpty(f.RadStr) || procedures.Any(p => Has(f.RadStr, StaffName(p.AssignedDoctorId)))) &&
                       (string.IsNullOrEmpty(f.TechStr) || procedures.Any(p => Has(f.TechStr, StaffName(p.TechnicianId)))) &&
                       (string.IsNullOrEmpty(f.AccessionNumber) || procedures.Any(p => p.AccessionNumber == f.AccessionNumber)) &&
                       (f.Statuses == null || f.Statuses.Length == 0 || procedures.Any(p => f.Statuses.Contains(p.Status))) &&
                       (f.ModalityIds == null || procedures.Any(p => f.ModalityIds.Contains(p.ModalityId))) &&
                       (f.ClinicIds == null || f.ClinicIds.Contains(e.ClinicId)) &&
                       (f.FromDate == null || e.Date >= f.FromDate) && (f.ToDate == null || e.Date <= f.ToDate) &&
                       (f.IsEmergencyCase == null || (e.EmergencyCase != EmergencyStatus.Regular) == f.IsEmergencyCase) &&
                       (f.TeachingCollectionId == null || e.TeachingCollectionId == f.TeachingCollectionId) &&
                       (f.SharedId == null || procedures.Any(p => p.AssignedTeamId == f.SharedId));
            }).OrderByDescending(e => e.Date).Select(e => e.Id).ToArray();
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> items, int index, int count)
        {
            items = items.Skip(index);
            return count > 0 ? items.Take(count) : items;
        }

        private SearchListData Search(SearchFilter filter, int index, int count)
        {
            var ids = Page(Find(filter), index, count).ToArray();
            return new SearchListData { EncounterIds = ids, Data = Slice(ids, false) };
        }

        /// <summary>The user's finished procedures, newest first, one item per finish.</summary>
        private ArchiveListData ArchiveList(CloudUser user, int index, int count)
        {
            var items = Page(Data.Finished.Select((f, i) => new { f, i }).Where(x => x.f.UserId == user.UserId)
                .OrderByDescending(x => x.f.Date), index, count)
                .Select(x => new ArchiveListItem
                {
                    HistoryId = x.i + 1,
                    EncounterId = x.f.Request.EncounterId,
                    OperationDate = x.f.Date,
                    Status = x.f.Request.ProcedureStatus,
                    ProcedureIds = x.f.Request.ProcedureIds,
                    Attachments = (x.f.AudioFileName != null ? ArchiveAttachments.Audio : ArchiveAttachments.None) |
                                  (x.f.Request.Report != null ? ArchiveAttachments.Report : ArchiveAttachments.None),
                }).ToArray();
            return new ArchiveListData { Items = items, Data = Slice(items.Select(i => i.EncounterId), false) };
        }

        /// <summary>Documents waiting for the user's signature.</summary>
        private SignListData SignList(CloudUser user, int index, int count)
        {
            var documents = Page(Data.Documents.Where(d => d.SignStatus == DocumentStatus.ToSign && d.RadiologistId == user.StaffId),
                index, count).Select(d => new SignDocument
                {
                    Id = (int)d.Id, FormId = d.FormId, EncounterId = d.EncounterId, RadiologistId = d.RadiologistId,
                    CreateDate = d.CreateDate, TextData = d.TextData, StatusTime = d.StatusTime
                }).ToArray();
            var ids = documents.Select(d => d.EncounterId).Distinct().ToArray();
            return new SignListData { EncounterIds = ids, Documents = documents, Data = Slice(ids, false) };
        }

        private PeerListData PeerList(CloudUser user, PeerFilterEx filter, int index, int count)
        {
            var found = Find(filter);
            var items = Page(Data.Peers.Where(p => found.Contains(p.EncounterId) &&
                (filter.PeerScores == null || filter.PeerScores.Length == 0 || filter.PeerScores.Contains(p.Score)) &&
                filter.PeerFilterType switch
                {
                    PeerFilterType.MyWorklist => p.RevieweeId == user.StaffId,
                    PeerFilterType.AssignForReview => p.Status == PeerStatus.Pending,
                    PeerFilterType.PendingReview => p.ReviewerId == user.StaffId && p.Status != PeerStatus.Archived,
                    PeerFilterType.Archive => p.Status == PeerStatus.Archived,
                    _ => true,
                }), index, count).ToArray();
            return new PeerListData { Items = items, Data = Slice(items.Select(p => p.EncounterId), false) };
        }

        private UpdatePeerResponse UpdatePeers(int[] procedureIds, Action<PeerListItem> change)
        {
            var items = Data.Peers.Where(p => procedureIds.Contains(p.ProcedureId)).ToArray();
            foreach (var item in items)
                change(item);
            return new UpdatePeerResponse { Items = items, Staffs = Data.Data.Staffs ?? new Staff[0] };
        }

        private UpdatePeerResponse SetPeerScore(CloudUser user, PeerListItem[] scores)
        {
            var changed = new List<PeerListItem>();
            foreach (var score in scores)
                changed.AddRange(UpdatePeers(new[] { score.ProcedureId }, p =>
                {
                    p.Score = score.Score;
                    p.Payload = score.Payload;
                    p.ScoreDate = DateTime.Now;
                    p.ReviewerId = user.StaffId;
                    p.Status = PeerStatus.NewReview;
                }).Items);
            return new UpdatePeerResponse { Items = changed.ToArray(), Staffs = Data.Data.Staffs ?? new Staff[0] };
        }

        private long NextFileId()
        {
            return Data.Files.Select(f => f.Id).Concat(Data.Documents.Select(d => d.Id)).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>Stores a new document or changes one; answers its id.</summary>
        private long SaveDocument(CloudUser user, SaveDocumentRequest request)
        {
            var document = request.DocumentId.HasValue && !request.IsAddendum
                ? Data.Documents.FirstOrDefault(d => d.Id == request.DocumentId.Value)
                : null;
            if (document == null)
            {
                document = new CloudDocument { Id = NextFileId(), EncounterId = request.EncounterId, CreateDate = DateTime.Now };
                Data.Documents.Add(document);
            }
            document.FileType = request.IsWorksheet ? FileType.Worksheet : FileType.Report;
            document.FormId = request.FormId;
            document.TextData = request.TextData;
            document.DrawData = request.DrawData;
            document.SignStatus = request.Status;
            document.StatusTime = DateTime.Now;
            document.RadiologistId = user.StaffId;
            document.ProcedureIds = request.ProcedureIds;
            return document.Id;
        }

        private SetDocumentStatusResponse SetDocumentStatus(CloudUser user, SetDocumentStatusRequest request)
        {
            var documents = Data.Documents.Where(d => request.DocumentIds.Contains((int)d.Id)).ToArray();
            foreach (var d in documents)
            {
                d.SignStatus = request.Status;
                d.StatusTime = DateTime.Now;
                d.RadiologistId = user.StaffId;
            }
            return new SetDocumentStatusResponse
            {
                Documents = documents.Select(ToDocumentData).ToArray(),
                Radiologist = (Data.Data.Staffs ?? new Staff[0]).FirstOrDefault(s => s.Id == user.StaffId),
            };
        }

        private AddNoteResponse AddNote(CloudUser user, AddNoteRequest request)
        {
            var notes = (Data.Data.EncounterNotes ?? new EncounterNote[0]).ToList();
            var note = new EncounterNote
            {
                Id = notes.Select(n => n.Id).DefaultIfEmpty(0).Max() + 1,
                EncounterId = request.EncounterId,
                StaffId = user.StaffId,
                Note = request.Content,
                Date = DateTime.Now,
            };
            notes.Add(note);
            Data.Data.EncounterNotes = notes.ToArray();
            return new AddNoteResponse { Note = note, Owner = (Data.Data.Staffs ?? new Staff[0]).FirstOrDefault(s => s.Id == user.StaffId) };
        }

        private static byte[] ReadFile(IFormFile file)
        {
            using var memory = new MemoryStream();
            file.CopyTo(memory);
            return memory.ToArray();
        }

        /// <summary>An uploaded file joins the files of the encounter its procedures belong to; answers its id.</summary>
        private long Upload(CloudUser user, IFormCollection form)
        {
            var task = JsonSerializer.Deserialize<UploadFileTask>(form["task"].ToString(), JsonOptions);
            var file = form.Files["file"];
            var encounterId = Procedures(task.ProcedureIds ?? new int[0]).Select(p => p.EncounterId).FirstOrDefault();
            var stored = new CloudFile
            {
                Id = NextFileId(),
                ClientId = user.ClientId,
                EncounterId = encounterId,
                FileType = task.FileType,
                FileExt = Path.GetExtension(file.FileName).TrimStart('.'),
                CreateDate = DateTime.Now,
                ProcedureIds = task.ProcedureIds,
                Content = Convert.ToBase64String(ReadFile(file)),
                TaskId = task.TaskId,
                FileName = file.FileName,
            };
            Data.Files.Add(stored);
            Console.WriteLine("UploadFile " + stored.FileName + " " + file.Length + " bytes, encounter " + encounterId + ", file " + stored.Id);
            return stored.Id;
        }

        /// <summary>Finishing sets the procedures' status (so they leave the worklist) and keeps the report and audio.</summary>
        private bool Finish(CloudUser user, IFormCollection form)
        {
            var request = JsonSerializer.Deserialize<FinishTaskRequest>(form["task"].ToString(), JsonOptions);
            var audio = form.Files["audio"];
            if (Data.Finished.Any(f => f.Request.TaskId == request.TaskId))
                return true;
            foreach (var p in Procedures(request.ProcedureIds ?? new int[0]))
                p.Status = request.ProcedureStatus;
            if (request.Report != null)
                SaveDocument(user, new SaveDocumentRequest
                {
                    DocumentId = request.Report.DocumentId,
                    FormId = request.Report.FormId,
                    TextData = request.Report.TextData,
                    DrawData = request.Report.DrawData,
                    IsAddendum = request.Report.IsAddendum,
                    Status = request.Report.Status,
                    ProcedureIds = request.ProcedureIds,
                    EncounterId = request.EncounterId,
                });
            Data.Finished.Add(new FinishRecord
            {
                UserId = user.UserId,
                Date = DateTime.Now,
                Request = request,
                AudioFileName = audio?.FileName,
                AudioLength = audio?.Length ?? 0,
            });
            Console.WriteLine("FinishProcedures encounter " + request.EncounterId + ", status " + (int)request.ProcedureStatus +
                              (audio == null ? "" : ", audio " + audio.FileName + " " + audio.Length + " bytes, " + request.AudioDuration + " s"));
            return true;
        }
    }
}
