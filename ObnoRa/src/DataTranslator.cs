/*
 * Builds the provider's and viewer's nested objects from the cloud's flat replies, where patients,
 * encounters, procedures, billing, addenda, notes, staff and files arrive as separate arrays
 * linked by ids. The larger WebToLocal overloads pick out the rows that belong to one parent by id
 * and call the smaller overloads for patients, encounters, procedures and staff, so a worklist
 * item is assembled top down. The staff id passed in decides which procedures count as shared.
 * LocalToService strips the provider's EncounterType wrappers for the viewer, and Convert copies
 * shapes that match field for field.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ObnoRa.Client.Classes;
using RE = Radiology.Entities;

namespace ObnoRa.Source
{
    /// <summary>
    /// Turns the cloud's flat shapes (Radiology.Entities: records joined by ids) into the nested
    /// ones the provider keeps and the viewer reads (ObnoRa.Client.Classes).
    /// </summary>
    public static class DataTranslator
    {
        /// <summary>
        /// The worklist: one item per worklist encounter, with the patient's other encounters in the
        /// reply as history, relevant when they share a modality with the worklist encounter.
        /// </summary>
        public static WorkListData WebToLocal(RE.WorkListData data, int staffId)
        {
            // A null reply or a missing Data gives an empty worklist instead of an exception. Data
            // is first read further down, and only once an encounter was found in it, so it is
            // non-null there.
            var items = data?.Items ?? new RE.WorkListItem[0];
            var encounters = data?.Data?.Encounters ?? new RE.Encounter[0];
            var result = new List<WorkListItem>();
            foreach (var item in items)
            {
                // A worklist item whose encounter is absent from the reply is skipped, so the
                // result can be shorter than Items.
                var current = encounters.FirstOrDefault(t => t.Id == item.EncounterId);
                if (current == null)
                    continue;
                var encounter = WebToLocal(current, data.Data, staffId);
                // The current encounter's modalities decide relevance. If it has procedures with
                // modalities 3 and 5, an older encounter of the same patient with a modality 5
                // procedure becomes RelevantHistory, and one with only modality 2 goes to
                // OtherHistory.
                var modalities = encounter.Procedures.Select(t => t.ModalityId).ToArray();
                // History is every other encounter of the same patient in the reply, newest first.
                // It is rebuilt for each worklist item, so a patient with two worklist encounters
                // sees each of them in the other's history.
                var history = encounters.Where(t => t.PatientId == current.PatientId && t.Id != current.Id)
                    .OrderByDescending(t => t.Date)
                    .Select(t => WebToLocal(t, data.Data, staffId)).ToArray();
                var relevant = history.Where(t => t.Procedures.Any(p => modalities.Contains(p.ModalityId))).ToArray();
                // Except takes the relevant encounters out of the same history array and keeps the
                // newest-first order. Wrapping each encounter with its EncounterType is what lets
                // CanAutoDownload choose which encounters to fetch.
                result.Add(new WorkListItem
                {
                    Patient = WebToLocal(data.Data.Patients?.FirstOrDefault(t => t.Id == current.PatientId)),
                    Current = new Encounter { Type = EncounterType.Current, EncounterData = encounter },
                    RelevantHistory = relevant.Select(t => new Encounter { Type = EncounterType.RelevantHistory, EncounterData = t }).ToArray(),
                    OtherHistory = history.Except(relevant).Select(t => new Encounter { Type = EncounterType.OtherHistory, EncounterData = t }).ToArray(),
                    FileCheckSum = item.FileCheckSum
                });
            }
            return new WorkListData { Worklist = result.ToArray(), Staffs = WebToLocal(data?.Data?.Staffs) };
        }

        /// <summary>Encounters of a list reply (search, archive, sign, peer) as the viewer's worklist items.</summary>
        public static Client.Classes.WorkListItem[] WebToLocal(RE.EncounterData data, IEnumerable<int> encounterIds, int staffId)
        {
            // Duplicate ids are collapsed and ids missing from the reply are dropped. Ids 4, 9, 4,
            // 12 with no encounter 12 give two items, for 4 and then 9, and these items carry no
            // history.
            if (data?.Encounters == null || encounterIds == null)
                return new Client.Classes.WorkListItem[0];
            return encounterIds.Distinct()
                .Select(id => data.Encounters.FirstOrDefault(t => t.Id == id))
                .Where(t => t != null)
                .Select(t => new Client.Classes.WorkListItem
                {
                    Patient = WebToLocal(data.Patients?.FirstOrDefault(p => p.Id == t.PatientId)),
                    Current = WebToLocal(t, data, staffId),
                    RelevantHistory = new Client.Classes.Encounter[0],
                    OtherHistory = new Client.Classes.Encounter[0]
                }).ToArray();
        }

        /// <summary>The provider's worklist as the viewer gets it.</summary>
        public static Client.Classes.WorkListItem LocalToService(WorkListItem item)
        {
            // The Type wrappers are unwrapped to the bare encounter data, and Patient and
            // FileCheckSum are passed on as the same objects.
            return new Client.Classes.WorkListItem
            {
                Patient = item.Patient,
                Current = item.Current.EncounterData,
                RelevantHistory = item.RelevantHistory.Select(t => t.EncounterData).ToArray(),
                OtherHistory = item.OtherHistory.Select(t => t.EncounterData).ToArray(),
                FileCheckSum = item.FileCheckSum
            };
        }

        public static Patient WebToLocal(RE.Patient from)
        {
            // Null maps to null. Gender Male and Female become 'M' and 'F', and any other value
            // becomes 'O'.
            if (from == null)
                return null;
            return new Patient
            {
                Id = from.Id,
                FirstName = from.FirstName,
                LastName = from.LastName,
                DateOfBirth = from.DateOfBirth,
                Gender = from.Gender == RE.Gender.Male ? 'M' : from.Gender == RE.Gender.Female ? 'F' : 'O',
                InsuranceNumber = from.InsuranceNumber,
                MRN = from.MedicalRecordNumber
            };
        }

        private static Client.Classes.Encounter WebToLocal(RE.Encounter from, RE.EncounterData data, int staffId)
        {
            // The first billing row of the encounter wins. Absent billing or note arrays in the
            // reply leave BillingInfo or Notes null, while missing procedures give an empty array.
            var billing = data.BillingInfo?.FirstOrDefault(t => t.EncounterId == from.Id);
            var addenda = data.AddendumRequests?.Where(t => t.EncounterId == from.Id).Select(t => new AddendumRequest
            {
                Id = t.Id,
                RadiologId = t.AssignedDoctorId,
                TeamId = t.AssignedTeamId,
                StaffId = t.StaffId,
                Content = t.Content,
                ProcedureIds = t.ProcedureIds,
                IsDraft = t.IsDraft
            }).ToArray();
            // EmergencyCase is cast by number, so the two enums must keep the same values.
            return new Client.Classes.Encounter
            {
                Id = from.Id,
                PatientId = from.PatientId,
                Date = from.Date,
                EmergencyCase = (EmergencyStatusEnum)from.EmergencyCase,
                TeachingCollectionId = from.TeachingCollectionId,
                Procedures = (data.Procedures ?? new RE.Procedure[0]).Where(t => t.EncounterId == from.Id)
                    .Select(t => WebToLocal(t, staffId)).ToArray(),
                BillingInfo = billing == null ? null : new BillingInfo { GridInfo = billing.GridInfo, PanelInfo = billing.PanelInfo },
                // An encounter without open addendum requests carries null, as RemoveEncounters expects.
                AddendumRequests = addenda != null && addenda.Length > 0 ? addenda : null,
                ReferingPhysicianId = from.StaffId,
                ClinicId = from.ClinicId,
                Notes = data.EncounterNotes?.Where(t => t.EncounterId == from.Id).Select(t => new EncounterNote
                {
                    Id = t.Id, EncounterId = t.EncounterId, StaffId = t.StaffId, Note = t.Note, Date = t.Date
                }).ToList(),
                IsParked = from.IsParked,
                CreationType = from.CreationType
            };
        }

        /// <summary>
        /// A procedure is locked once dictated (the reading is done), shared while it is assigned to
        /// a team and not to this user.
        /// </summary>
        private static Procedure WebToLocal(RE.Procedure from, int staffId)
        {
            // Locked relies on the order of ProcedureStatus: any status at or after Dictated
            // counts, except TypistRejected. For Shared, with staffId 7 and a team set, a
            // procedure assigned to doctor 7 is not shared, while one assigned to doctor 9 is.
            return new Procedure
            {
                Id = from.Id,
                ProcRefId = from.ProcedureRefId,
                ModalityId = from.ModalityId,
                Title = from.Title,
                Locked = from.Status >= RE.ProcedureStatus.Dictated && from.Status != RE.ProcedureStatus.TypistRejected,
                Shared = from.AssignedTeamId.HasValue && from.AssignedDoctorId != staffId,
                Archived = from.Status == RE.ProcedureStatus.Archived,
                AccessionNumber = from.AccessionNumber,
                RadiologId = from.AssignedDoctorId,
                TeamId = from.AssignedTeamId,
                TechnicianId = from.TechnicianId,
                Technician2Id = from.Technician2Id
            };
        }

        /// <summary>
        /// A null array gives an empty one, and null entries stay null through the single-staff
        /// overload.
        /// </summary>
        public static Staff[] WebToLocal(RE.Staff[] from)
        {
            return (from ?? new RE.Staff[0]).Select(WebToLocal).ToArray();
        }

        public static Staff WebToLocal(RE.Staff from)
        {
            return from == null ? null : new Staff
            {
                Id = from.Id, FirstName = from.FirstName, LastName = from.LastName, NamePrefix = from.NamePrefix, Phone = from.Phone
            };
        }

        /// <summary>The files and documents of an encounter as the download list; documents are PDFs.</summary>
        public static FilesData WebToLocal(RE.FileListData from, int clientId)
        {
            // A null list gives null rather than an empty FilesData.
            if (from == null)
                return null;
            // ClientId is not in the reply and is stamped from the argument. DownloadFileAsync
            // sends it, with Id and IsDocument, in the GetFile query.
            var files = (from.Files ?? new RE.FileData[0]).Select(t => new FileSpec
            {
                Id = t.Id,
                ClientId = clientId,
                FileType = (FileType)t.FileType,
                CreateDate = t.CreateDate,
                FileExt = t.FileExt,
                FileEncounterId = t.EncounterId,
                ProcedureIds = t.ProcedureIds
            });
            // Documents always get the extension pdf and IsDocument set. They follow the files in
            // the one combined array, together with the reply's checksum.
            var documents = (from.Documents ?? new RE.DocumentData[0]).Select(t => WebToLocal(t, clientId, from.Staffs));
            return new FilesData { Files = files.Concat(documents).ToArray(), FileCheckSum = from.FileCheckSum };
        }

        public static FileSpec WebToLocal(RE.DocumentData from, int clientId, RE.Staff[] staffs)
        {
            // The radiologist is the staff row matching RadiologistId, or null when the staff list
            // is missing or has no match. FileType and SignStatus are cast by number.
            return new FileSpec
            {
                Id = from.Id,
                ClientId = clientId,
                FileType = (FileType)from.FileType,
                CreateDate = from.CreateDate,
                FileExt = "pdf",
                FileEncounterId = from.EncounterId,
                ProcedureIds = from.ProcedureIds,
                IsDocument = true,
                SignStatus = (DocumentStatus)from.SignStatus,
                StatusTime = from.StatusTime,
                Radiologist = WebToLocal(staffs?.FirstOrDefault(s => s.Id == from.RadiologistId))
            };
        }

        /// <summary>Shapes with the same fields on both sides (dictionaries, notes, peers) go over as JSON.</summary>
        public static T Convert<T>(object from)
        {
            // The round trip matches members by their JSON names, so a target member with no
            // counterpart keeps its default. A null input gives default(T) without serializing.
            return from == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(from));
        }
    }
}
