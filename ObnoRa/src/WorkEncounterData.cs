/*
 * Plain data shapes for the logged-in user, work lists, encounters, typed reports and patient
 * contact details. Only Encounter has logic: it reads its Id from the client encounter it wraps.
 */
using System.Collections.Generic;
using ObnoRa.Client.Classes;

namespace ObnoRa.Source
{
    /// <summary>
    /// Bundles the signed-in user's ids with an AccessParam holding a server URL and an auth
    /// string.
    /// </summary>
    public class LoggedUser
    {
        public int UserId;
        public string UserName;
        public int ClientId;
        public int StaffId;
        public AccessParam AccessParam;
    }
    public class WorkListData
    {
        public WorkListItem[] Worklist;
        public Staff[] Staffs;
    }

    /// <summary>
    /// Inside ObnoRa.Source, an unqualified Encounter resolves to the wrapper class below rather
    /// than ObnoRa.Client.Classes.Encounter. The enclosing namespace takes precedence over the
    /// using directive, so Current and History hold wrappers.
    /// </summary>
    public class WorkEncounterData
    {
        public Patient Patient;
        public Encounter Current;
        public Encounter[] History;
        public Staff[] Staffs;
        public bool CurrentFilesChanged;
    }

    public class WorkListDataHistory : WorkListData
    {
        public IEnumerable<RadiologyHistory> History;
    }

    public class RadiologyHistory
    {
        public int EncounterId;
        public System.DateTime OperationDate;
        public ProcedureStatus Status;
        public int[] ProcedureIds;
    }

    public class WorkListDataAndReports : WorkListData
    {
        public IEnumerable<TypedReport> Reports;
    }

    public class TypedReport
    {
        public long Id;
        public int EncounterId;
        public System.DateTime CreateDate;
        public bool IsTyped;
        public string TextData;
        public Radiology.Entities.DocumentStatus Status;
        /// <summary>
        /// StatusTime and RadiologistId are nullable, so a report may carry neither.
        /// </summary>
        public System.DateTime? StatusTime;
        public int? RadiologistId;
    }

    public class WorkListItem
    {
        public Patient Patient;
        public Encounter Current;
        public Encounter[] RelevantHistory;
        public Encounter[] OtherHistory;
        public long FileCheckSum;
    }
    public class Address
    {
        public string ZipCode;
        public string State;
        public string City;
        public string AddressLine;
        public string OtherDesignation;
    }
    public class ProcedureBodyPart
    {
        public int Id;
        public string Name;
    }
    public class ProcedureCodes
    {
        public int Id;
        public string[] Codes;
    }
    public class Phone
    {
        public string Number;
        public string Extension;
    }
    public class StaffCategories
    {
        public bool IsReceptionist;
        public bool IsDiagnost;
        public bool IsReferingPhysician;
        public bool IsTypist;
        public bool IsManager;
        public bool IsTechnician;
        public bool IsExternal;
        public bool IsOwner;

    }
    public class HealthInsuranceNumber
    {
        public string Number;
        public System.DateTime? Expiry;
    }

    /// <summary>
    /// Wraps a client encounter together with its type and file data. The field type must be fully
    /// qualified because this class shares that type's name.
    /// </summary>
    public class Encounter
    {
        public EncounterType Type;
        public ObnoRa.Client.Classes.Encounter EncounterData;
        /// <summary>
        /// volatile so that a FilesData reference assigned on one thread is seen by reads on other
        /// threads rather than a cached value.
        /// </summary>
        public volatile FilesData FilesData;

        /// <summary>
        /// Reads through to EncounterData, so EncounterData must be set before Id is read, or the
        /// read throws.
        /// </summary>
        public int Id { get { return EncounterData.Id; } }
    }

    public class PatientHistory
    {
        public Encounter[] Encounters;
        public Staff[] Staffs;
    }
    public class UserData
    {
        public int UserId;
        public int ClientId;
        public string UserName;
        public string FirstName;
        public string LastName;
        public int StaffId; 
        public string[] Permissions;
    }
}
