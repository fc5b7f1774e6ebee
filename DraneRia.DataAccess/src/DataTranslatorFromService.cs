/*
 * Converts objects returned by the ObnoRa client into the DataAccess business types, with one
 * ServiceToBusiness overload per source type. The list converters (worklist, search, sign,
 * archive, peer) translate the response's staff list and pass it, along with caller-supplied
 * modalities, clinics, teaching collections and reading teams, down to the encounter, procedure,
 * note and addendum converters, which resolve ids against those arrays. Translating an
 * authentication result sets the static CurrentStaffId, which addendum translation reads later, so
 * authentication must be translated first for AssignedToUser to reflect the signed-in staff
 * member. The switch-based enum converters map unmatched values to a default member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRa.Client;
using ObnoRa.Client.Classes;

namespace DraneRia.DataAccess
{
    internal static partial class DataTranslator
    {
        /// <summary>
        /// Static, so it holds across all calls in the process. It keeps its value, initially 0,
        /// until an authentication result with a User is translated, and AddendumRequest
        /// translation compares RadiologId against it.
        /// </summary>
        public static int CurrentStaffId { get; private set; }
        /// <summary>
        /// A null result or a null User returns null and leaves CurrentStaffId unchanged.
        /// Permissions are copied upper-cased, for example "view" becomes "VIEW", and a null list
        /// stays null. An empty or null WebUrl becomes null; otherwise a fixed path segment is
        /// appended to it.
        /// </summary>
        public static UserData ServiceToBusiness(ObnoRa.Client.Classes.AuthenticateResult from)
        {
            if (from == null || from.User==null)
            {
                return null;
            }
            // Set as a side effect before the result is built; every later addendum translation
            // depends on it.
            CurrentStaffId = from.User.StaffId;
            return new UserData
            {
                UserId = from.User.UserId,
                ClientId = from.User.ClientId,
                UserName = from.User.UserName,
                Enable2FA = from.User.Enable2FA,
                FirstName = from.User.FirstName,
                LastName = from.User.LastName,
                StaffId = from.User.StaffId,
                Permissions = (from.User.Permissions == null ? null : from.User.Permissions.Select(t => t.ToUpper()).ToArray()),
                AuthString = from.AuthString,
                WebUrl = (String.IsNullOrEmpty(from.WebUrl) ? null : from.WebUrl + "/zalvovel_radiology/"),
            };
        }

        /// <summary>
        /// The clinic, teaching collection, reading team and modality converters copy fields one to
        /// one and dereference from without a null check, so a null input throws
        /// NullReferenceException.
        /// </summary>
        public static Clinic ServiceToBusiness(ObnoRa.Client.Classes.Clinic from)
        {
            return new Clinic { Id = from.Id, Name = from.Name, IsObsolete = from.IsObsolete };
        }
        public static TeachingCollection ServiceToBusiness(ObnoRa.Client.Classes.TeachingCollection from)
        {
            return new TeachingCollection { Id = from.Id, Name = from.Name };
        }
        public static ReadingTeam ServiceToBusiness(ObnoRa.Client.Classes.ReadingTeam from)
        {
            return new ReadingTeam { Id = from.Id, Name = from.Name, IsUserGroup = from.IsUserGroup };
        }
        public static Modality ServiceToBusiness(ObnoRa.Client.Classes.Modality from)
        {
            return new Modality { Id = from.Id, Name = from.Name, Code = from.Code, IsHidden = from.IsHidden };
        }
        public static Staff ServiceToBusiness(ObnoRa.Client.Classes.Staff from)
        {
            // Null maps to null, which lets FileSpec translation pass a missing Radiologist
            // straight through.
            if (from == null) return null;
            return new Staff { Id = from.Id, FirstName = from.FirstName, LastName = from.LastName, NamePrefix = from.NamePrefix, Phone = from.Phone };
        }
        /// <summary>
        /// The current encounter gets the reading teams, but history encounters get null teams, so
        /// GetReadingTeam yields null for their procedures and addendum requests. isHistoryArchive
        /// is false everywhere here, so locking comes only from each procedure's Locked flag. Null
        /// history lists stay null rather than becoming empty.
        /// </summary>
        public static RadiologyItem ServiceToBusiness(ObnoRa.Client.Classes.WorkListItem from, Modality[] modalities, Clinic[] clinics,
            TeachingCollection[] teachingCollection, Staff[] staffs, ReadingTeam[] teams)
        {
            if (from == null)
            {
                return null;
            }
            return new RadiologyItem
            {
                Patient = ServiceToBusiness(from.Patient),
                Encounter = ServiceToBusiness(from.Current, staffs, teams, modalities, clinics, teachingCollection, false),
                RelevantHistory = ((from.RelevantHistory == null) ? null : from.RelevantHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                OtherHistory = ((from.OtherHistory == null) ? null : from.OtherHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                FileCheckSum = from.FileCheckSum
            };

        }
        /// <summary>
        /// A null response gives an empty sequence. The result is a lazy Select, so translation
        /// runs only when it is enumerated, and Staffs is converted again for each worklist item.
        /// CurrentStaffId is therefore read at enumeration time, not at call time.
        /// </summary>
        public static IEnumerable<RadiologyItem> ServiceToBusiness(ObnoRa.Client.Classes.WorklistData from, Modality[] modalities, Clinic[] clinics,
            TeachingCollection[] teachingCollection, ReadingTeam[] teams)
        {
            if (from == null)
            {
                return Enumerable.Empty<RadiologyItem>();
            }
            return from.Worklist.Select(t => ServiceToBusiness(t, modalities, clinics, teachingCollection, from.Staffs.Select(ServiceToBusiness).ToArray(), teams));
        }
        /// <summary>
        /// Same shape and laziness as the worklist converter, applied to search results.
        /// </summary>
        public static IEnumerable<RadiologyItem> ServiceToBusiness(ObnoRa.Client.Classes.SearchListData from, Modality[] modalities, Clinic[] clinics,
            TeachingCollection[] teachingCollection, ReadingTeam[] teams)
        {
            if (from == null)
            {
                return Enumerable.Empty<RadiologyItem>();
            }
            return from.Worklist.Select(t => ServiceToBusiness(t, modalities, clinics, teachingCollection, from.Staffs.Select(ServiceToBusiness).ToArray(), teams));
        }
        /// <summary>
        /// Each worklist item receives the sign documents whose EncounterId equals its current
        /// encounter's Id. For example, documents for encounters 5, 5 and 7 give the item for
        /// encounter 5 two reports and the item for 7 one. FileCheckSum is set to -1 for every
        /// item. A null response gives an empty List, and the returned query is lazy.
        /// </summary>
        public static IEnumerable<RadiologyItemReports> ServiceToBusiness(ObnoRa.Client.Classes.SignListData from,
            Modality[] modalities, Clinic[] clinics, TeachingCollection[] teachingCollection, ReadingTeam[] teams)
        {
            if (from == null)
            {
                return new List<RadiologyItemReports>();
            }

            // Materialized once and shared by every item the lazy query produces.
            var staffs = from.Staffs.Select(ServiceToBusiness).ToArray();
            return from.Worklist.Select(item => new RadiologyItemReports
            {
                Patient = ServiceToBusiness(item.Patient),
                Encounter = ServiceToBusiness(item.Current, staffs, teams, modalities, clinics, teachingCollection, false),
                RelevantHistory = ((item.RelevantHistory == null) ? null : item.RelevantHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                OtherHistory = ((item.OtherHistory == null) ? null : item.OtherHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                Reports = from.SignList.Where(t => t.EncounterId == item.Current.Id).Select(t => ServiceToBusiness(t, staffs)).ToArray(),
                FileCheckSum = -1L
            });
        }
        /// <summary>
        /// One result is produced per archive operation, not per worklist item. Each operation is
        /// joined to the first worklist entry whose current encounter Id matches its EncounterId,
        /// so two operations on the same encounter give two results built from the same worklist
        /// entry. The returned query is lazy.
        /// </summary>
        public static IEnumerable<RadiologyItemArchive> ServiceToBusiness(ObnoRa.Client.Classes.ArchiveListData from,
            Modality[] modalities, Clinic[] clinics, TeachingCollection[] teachingCollection, ReadingTeam[] teams)
        {
            if (from == null)
            {
                return new List<RadiologyItemArchive>();
            }

            var staffs = from.Staffs.Select(ServiceToBusiness).ToArray();
            return from.ArchiveList.Select(operation =>
            {
                var item = from.Worklist.FirstOrDefault(e => e.Current.Id == operation.EncounterId);
                return new RadiologyItemArchive
                {
                    Patient = ServiceToBusiness(item.Patient),
                    Encounter = ServiceToBusiness(item.Current, staffs, teams, modalities, clinics, teachingCollection, false),
                    RelevantHistory = ((item.RelevantHistory == null) ? null : item.RelevantHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                    OtherHistory = ((item.OtherHistory == null) ? null : item.OtherHistory.Select(t => ServiceToBusiness(t, staffs, null, modalities, clinics, teachingCollection, false)).ToArray()),
                    Operation = ServiceToBusiness(operation),
                    FileCheckSum = -1L
                };
            });
        }
        /// <summary>
        /// Returns "" when there is no id, and the id as text when no staff matches, for example 42
        /// gives "42". Otherwise it returns the first initial plus the last name: first name
        /// "Alpha" and last name "Beta" give "A. Beta". A missing first name gives the last name
        /// alone.
        /// </summary>
        private static String GetPeerStaff(int? staffId, Staff[] staffs)
        {
            if (!staffId.HasValue) return "";
            var staff = staffs.FirstOrDefault(s => s.Id == staffId.Value);
            if (staff == null)
            {
                return staffId.Value.ToString();
            }

            return ((String.IsNullOrEmpty(staff.FirstName) ? "" : staff.FirstName[0] + ". ") + staff.LastName);
        }
        /// <summary>
        /// Status and Score are cast straight from integers, so a value outside the business enums
        /// passes through unchanged. Reviewer and reviewee labels are resolved against the same
        /// staff array through GetPeerStaff.
        /// </summary>
        public static PeerListItem ServiceToBusiness(ObnoRa.Client.Classes.PeerListItem from, Staff[] staffs)
        {
            return new PeerListItem
            {
                ProcedureId = from.ProcedureId,
                Status = (PeerStatus)from.Status,
                ReviewerId = from.ReviewerId,
                RevieweeId = from.RevieweeId,
                ReviewerStr = GetPeerStaff(from.ReviewerId, staffs),
                RevieweeStr = GetPeerStaff(from.RevieweeId, staffs),
                Payload = from.Payload,
                Score = (PeerScore)from.Score,
                ScoreDate = from.ScoreDate
            };
        }
        /// <summary>
        /// Unlike the other list converters, a null response returns null here, not an empty
        /// collection. Encounters are converted with null reading teams, and encounters and peer
        /// items come back as two separate arrays with no join between them. Both are materialized
        /// immediately.
        /// </summary>
        public static PeerDataList ServiceToBusiness(ObnoRa.Client.Classes.PeerListData from,
            Modality[] modalities, Clinic[] clinics, TeachingCollection[] teachingCollection)
        {
            if (from == null)
            {
                return null;
            }
            var staffs = from.Staffs.Select(ServiceToBusiness).ToArray();
            return new PeerDataList
            {
                Encounters = from.Worklist.Select(t => ServiceToBusiness(t, modalities, clinics, teachingCollection, staffs, null)).ToArray(),
                PeerItems = from.PeerList.Select(t => ServiceToBusiness(t, staffs)).ToArray()
            };
        }




        /// <summary>
        /// Attachments is read as bit flags: bit value 1 sets HaveAudio and bit value 2 sets
        /// HaveReport. For example, 3 sets both flags and 2 sets only HaveReport. The integer
        /// Status goes through the code switch below.
        /// </summary>
        public static RadiologyArhiveOperation ServiceToBusiness(ObnoRa.Client.Classes.ArchiveListItem from)
        {
            return new RadiologyArhiveOperation
            {
                EncounterId = from.EncounterId,
                OperationDate = from.OperationDate,
                Status = ServiceToBusiness(from.Status),
                ProcedureIds=from.ProcedureIds,
                HaveAudio = (from.Attachments & 1) > 0,
                HaveReport = (from.Attachments & 2) > 0
            };
        }
        /// <summary>
        /// Only the eight listed codes map to named states; any other value, including 0, gives
        /// Unknown.
        /// </summary>
        public static ProcedureStatusEnum ServiceToBusiness(Int32 from)
        {
            switch (from)
            {
                case 300: return ProcedureStatusEnum.CheckedIn;
                case 400: return ProcedureStatusEnum.ImagesAttached;
                case 450: return ProcedureStatusEnum.RadiologistRejected;
                case 500: return ProcedureStatusEnum.Dictated;
                case 550: return ProcedureStatusEnum.TypistRejected;
                case 650: return ProcedureStatusEnum.OnHold;
                case 700: return ProcedureStatusEnum.Finalized;
                case 800: return ProcedureStatusEnum.Archived;
                default: return ProcedureStatusEnum.Unknown;
            }
        }
        /// <summary>
        /// Status is always ToSign, whatever the source document's status. Radiologist is looked up
        /// only when RadiologistId has a value, and it is null if no staff matches.
        /// </summary>
        public static TypedReport ServiceToBusiness(SignDocument from, IEnumerable<Staff> staffs)
        {
            var result = new TypedReport
            {
                Id = from.Id,
                EncounterId = from.EncounterId,
                IsTyped = false,
                CreateDate = from.CreateDate,
                TextData = from.TextData,
                Status = DocumentStatus.ToSign,
                StatusTime = from.StatusTime,
                Radiologist = (from.RadiologistId == null ? null : staffs.FirstOrDefault(t => t.Id == from.RadiologistId.Value)),
            };

            if (!string.IsNullOrWhiteSpace(from.TextData))
            {
                // A text of only whitespace is skipped above, so the trimmed text is never empty.
                var str = from.TextData.Trim();
                // IsTyped is false only when the trimmed text both starts with '{' and ends with
                // '}'. For example, " {a} " gives false, "abc}" gives true and a lone "{" gives
                // true. Null or whitespace text leaves it false.
                result.IsTyped = (str[0] != '{' || str[str.Length - 1] != '}');
            }
            return result;
        }
        /// <summary>
        /// Any value not listed, including a source Locked, maps to Locked.
        /// </summary>
        public static DocumentStatus ServiceToBusiness(ObnoRa.Client.Classes.DocumentStatus from)
        {
            switch (from)
            {
                case ObnoRa.Client.Classes.DocumentStatus.Draft: return DraneRia.DataAccess.DocumentStatus.Draft;
                case ObnoRa.Client.Classes.DocumentStatus.Signed: return DraneRia.DataAccess.DocumentStatus.Signed;
                case ObnoRa.Client.Classes.DocumentStatus.ToSign: return DraneRia.DataAccess.DocumentStatus.ToSign;
                case ObnoRa.Client.Classes.DocumentStatus.WillNotSign: return DraneRia.DataAccess.DocumentStatus.WillNotSign;
                default: return DraneRia.DataAccess.DocumentStatus.Locked;
            }
        }

        public static ProcedureReference ServiceToBusiness(ObnoRa.Client.Classes.ProcedureReference from)
        {
            return new ProcedureReference()
            {
                Id = from.Id,
                Name = from.Name
            };
        }

        /// <summary>
        /// MRN is copied into MedicalRecordNumber; the other fields keep their names.
        /// </summary>
        public static Patient ServiceToBusiness(ObnoRa.Client.Classes.Patient from)
        {
            return new Patient
            {
                Id = from.Id,
                FirstName = from.FirstName,
                LastName = from.LastName,
                DateOfBirth = from.DateOfBirth,
                Gender = from.Gender,
                InsuranceNumber = from.InsuranceNumber,
                MedicalRecordNumber = from.MRN,
            };
        }

        /// <summary>
        /// Everything other than Urgent and STAT becomes Regular.
        /// </summary>
        public static EncounterEmergencyStatus ServiceToBusiness(ObnoRa.Client.Classes.EmergencyStatusEnum from)
        {
            switch (from)
            {
                case ObnoRa.Client.Classes.EmergencyStatusEnum.Urgent: return EncounterEmergencyStatus.Urgent;
                case ObnoRa.Client.Classes.EmergencyStatusEnum.STAT: return EncounterEmergencyStatus.STAT;
                default: return EncounterEmergencyStatus.Regular;
            }
        }

        /// <summary>
        /// The caller supplies the staff member, which is null when the note's StaffId is not found
        /// in the staff list.
        /// </summary>
        public static EncounterNote ServiceToBusiness(ObnoRa.Client.Classes.EncounterNote from, Staff staff)
        {
            return new EncounterNote
            {
                Id = from.Id,
                Date = from.Date,
                Note = from.Note,
                Staff = staff
            };
        }

        /// <summary>
        /// Unmatched values become None.
        /// </summary>
        public static BodyPartKind ServiceToBusiness(ObnoRa.Client.Classes.BodyPartEnum from)
        {
            switch (from)
            {
                case ObnoRa.Client.Classes.BodyPartEnum.Left: return BodyPartKind.Left;
                case ObnoRa.Client.Classes.BodyPartEnum.Right: return BodyPartKind.Right;
                case ObnoRa.Client.Classes.BodyPartEnum.Both: return BodyPartKind.Both;
                case ObnoRa.Client.Classes.BodyPartEnum.Fingers: return BodyPartKind.Fingers;
                case ObnoRa.Client.Classes.BodyPartEnum.Toes: return BodyPartKind.Toes;
                default: return BodyPartKind.None;
            }
        }
        /// <summary>
        /// Returns null when teams is null or there is no id. An id with no matching team gets a
        /// new team named from the id, for example 12 gives "Reading Team 12". That team is created
        /// fresh on each call and is not added to the array.
        /// </summary>
        private static ReadingTeam GetReadingTeam(ReadingTeam[] teams, int? teamId)
        {
            if (teams == null || !teamId.HasValue)
            {
                return null;
            }
            var team = teams.FirstOrDefault(t => t.Id == teamId.GetValueOrDefault());
            if (team == null)
            {
                team = new ReadingTeam() { Id = teamId.Value, Name = "Reading Team " + teamId.ToString() };
            }
            return team;
        }
        /// <summary>
        /// AssignedToUser is true only when RadiologId has a value equal to CurrentStaffId. Staff
        /// is null when StaffId is not in the list, and ReadingTeam is null when teams is null.
        /// </summary>
        public static AddendumRequest ServiceToBusiness(ObnoRa.Client.Classes.AddendumRequest from, Staff[] staffs, ReadingTeam[] teams)
        {
            return new AddendumRequest
            {
                Id = from.Id,
                ReadingPhysicianId = from.RadiologId,
                AssignedToUser = from.RadiologId.HasValue && from.RadiologId.Value == CurrentStaffId,
                ReadingTeam = GetReadingTeam(teams, from.TeamId),
                Content = from.Content,
                Staff = staffs.FirstOrDefault(t => t.Id == from.StaffId),
                IsDraft = from.IsDraft,
                ProcedureIds = from.ProcedureIds
            };
        }
        /// <summary>
        /// isHistoryArchive forces IsLocked to true whatever Locked says. A ModalityId missing from
        /// the array gets a placeholder with the same id, so Modality is never null. The physician
        /// and technician lookups give null when the id is absent or unmatched.
        /// </summary>
        public static Procedure ServiceToBusiness(ObnoRa.Client.Classes.Procedure from,
            Staff[] staffs, ReadingTeam[] teams, Modality[] modalities, bool isHistoryArchive)
        {
            return new Procedure
            {
                Id = from.Id,
                ReadingPhysician = from.RadiologId.HasValue ? staffs.FirstOrDefault(t => t.Id == from.RadiologId.Value) : null,
                ReadingTeam = GetReadingTeam(teams, from.TeamId),
                Technician1 = from.TechnicianId.HasValue ? staffs.FirstOrDefault(t => t.Id == from.TechnicianId.Value) : null,
                Technician2 = from.Technician2Id.HasValue ? staffs.FirstOrDefault(t => t.Id == from.Technician2Id.Value) : null,
                AccessionNumber = from.AccessionNumber,
                Modality = modalities.FirstOrDefault(t => t.Id == from.ModalityId) ?? new Modality { Id = from.ModalityId, Name = "Unknown", Code = "-" },
                Title = from.Title,
                IsLocked = isHistoryArchive || from.Locked,
                IsShared = from.Shared,
                IsArchived = from.Archived,
            };
        }
        /// <summary>
        /// The referring physician and the clinic are null when no match is found, and the teaching
        /// collection is looked up only when its id is present. Notes and Procedures are enumerated
        /// without a null check, so the source must supply both. A null PanelInfo becomes an empty
        /// array, and null AddendumRequests stay null. CreationType is cast directly.
        /// </summary>
        public static Encounter ServiceToBusiness(ObnoRa.Client.Classes.Encounter from, Staff[] staffs, ReadingTeam[] teams, Modality[] modalities, Clinic[] clinics,
            TeachingCollection[] teachingCollection, bool isHistoryArchive)
        {
            return new Encounter
            {
                Id = from.Id,
                Date = from.Date,
                EmergencyCase = ServiceToBusiness(from.EmergencyCase),
                ReferingPhysician = staffs.FirstOrDefault(t => t.Id == from.ReferingPhysicianId),
                TeachingCollection = from.TeachingCollectionId.HasValue ? teachingCollection.FirstOrDefault(t => t.Id == from.TeachingCollectionId.Value) : null,
                Clinic = clinics.FirstOrDefault(t => t.Id == from.ClinicId),
                Notes = from.Notes.Select(t => ServiceToBusiness(t, staffs.FirstOrDefault(s => s.Id == t.StaffId))).ToList(),
                BillinInfo = (from.BillingInfo == null) ? null : new BillingInfo
                {
                    GridInfo = from.BillingInfo.GridInfo,
                    PanelInfo = from.BillingInfo.PanelInfo ?? new String[0]
                },
                AddendumRequests = (from.AddendumRequests == null ? null : from.AddendumRequests.Select(t => ServiceToBusiness(t, staffs, teams)).ToArray()),
                Procedures = from.Procedures.Select(t => ServiceToBusiness(t, staffs, teams, modalities, isHistoryArchive)).ToList(),
                IsParked = from.IsParked,
                CreationType = (EncounterCreationType)from.CreationType
            };
        }

        /// <summary>
        /// Values not listed become Unknown.
        /// </summary>
        public static FileType ServiceToBusiness(ObnoRa.Client.Classes.FileType from)
        {
            switch (from)
            {
                case ObnoRa.Client.Classes.FileType.Audio: return FileType.Audio;
                case ObnoRa.Client.Classes.FileType.Report: return FileType.Report;
                case ObnoRa.Client.Classes.FileType.Reqsheet: return FileType.Reqsheet;
                case ObnoRa.Client.Classes.FileType.Study: return FileType.Study;
                case ObnoRa.Client.Classes.FileType.Worksheet: return FileType.Worksheet;
                case ObnoRa.Client.Classes.FileType.HistoryReport: return FileType.HistoryReport;
                default: return FileType.Unknown;
            }
        }

        /// <summary>
        /// DocumentStatus is translated only for documents; every other file is marked Locked. A
        /// null Radiologist stays null through the Staff converter, and SaveFileName becomes
        /// FilePath.
        /// </summary>
        public static FileSpec ServiceToBusiness(ObnoRa.Client.Classes.FileSpec from)
        {
            return new FileSpec
            {
                FileId=from.Id,
                CreateDate = from.CreateDate,
                IsDocument = from.IsDocument,
                FilePath = from.SaveFileName,
                DocType = ServiceToBusiness(from.FileType),
                DocumentStatus = from.IsDocument ? ServiceToBusiness(from.SignStatus) : DraneRia.DataAccess.DocumentStatus.Locked,
                StatusTime = from.StatusTime,
                Radiologist = ServiceToBusiness(from.Radiologist),
                FileEncounterId = from.FileEncounterId,
                ProcedureIds = from.ProcedureIds
            };
        }
        /// <summary>
        /// State is cast directly from the service value, so an unexpected value is not filtered
        /// out.
        /// </summary>
        public static EncounterStateInfo ServiceToBusiness(ObnoRa.Client.Classes.EncounterDownloadState from)
        {
            return new EncounterStateInfo
            {
                EncounterId = from.Id,
                HistoryReports = from.HistoryReports,
                FilesFail = from.FilesFail,
                FilesReady = from.FilesReady,
                FilesTotal = from.FilesTotal,
                State = (DownloadState)from.State
            };
        }
    }
}
