/*
 * Encounter records: a patient, and an encounter holding its procedures, billing text, addendum
 * requests and notes, each linked to others by integer ids such as PatientId and ClinicId. Only
 * Procedure has behaviour, Finish, which sets three flags on that object alone.
 */
using System;
using System.Collections.Generic;

namespace ObnoRa.Client.Classes
{
    public class Patient
    {
        public int Id;
        public string FirstName;
        public string LastName;
        public DateTime DateOfBirth;
        /// <summary>
        /// Gender is a single char, so its default when unset is '\0'.
        /// </summary>
        public char Gender;
        public string InsuranceNumber;
        public string MRN;
    }

    public class Procedure
    {
        public int Id;
        public int ProcRefId;
        public int ModalityId;
        public string Title;
        public bool Locked;
        public bool Shared;
        public bool Archived;
        public string AccessionNumber;
        public int? RadiologId;
        public int? TeamId;
        public int? TechnicianId;
        public int? Technician2Id;
        /// <summary>
        /// Changes only this object's fields: it locks the procedure and clears Shared and
        /// Archived, whatever they held before, and nothing is sent anywhere.
        /// </summary>
        public void Finish()
        {
            this.Locked = true;
            this.Shared = false;
            this.Archived = false;
        }
    }

    public class EncounterNote
    {
        public int Id;
        public int EncounterId;
        public int StaffId;
        public string Note;
        public DateTime Date;
    }

    public class EncounterDownloadState
    {
        public int Id;
        public bool HistoryReports;
        public DownloadState State;
        public int FilesTotal;
        public int FilesReady;
        public int FilesFail;
    }

    public class BillingInfo
    {
        public string GridInfo;
        public string[] PanelInfo;
    }

    public class AddendumRequest
    {
        public int Id;
        public int? RadiologId;
        public int? TeamId;
        public int StaffId;
        public string Content;
        public int[] ProcedureIds;
        public bool IsDraft;
    }

    public class Encounter
    {
        public int Id;
        public int PatientId;
        public DateTime Date;
        public EmergencyStatusEnum EmergencyCase;
        public int? TeachingCollectionId;
        public Procedure[] Procedures;
        public BillingInfo BillingInfo;
        public AddendumRequest[] AddendumRequests;
        public int ReferingPhysicianId;
        public int ClinicId;
        /// <summary>
        /// Notes is a List, unlike the other collections here, so items can be appended without
        /// copying an array.
        /// </summary>
        public List<EncounterNote> Notes;
        public bool IsParked;
        /// <summary>
        /// CreationType is a raw byte with no enum here.
        /// </summary>
        public byte CreationType;
    }
}
