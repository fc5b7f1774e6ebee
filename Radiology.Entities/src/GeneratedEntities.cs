/*
 * Declares field-only classes and enums with no behaviour of their own: login and account-assist
 * messages, reference lists, encounter, patient and procedure records, list payloads and edit
 * requests. The five list payloads (WorkListData, SignListData, PeerListData, ArchiveListData,
 * SearchListData) each pair their own item or id array with an EncounterData bundle of related
 * records. Records point at each other only through integer id fields, never object references, so
 * a consumer matches values such as Procedure.EncounterId against Encounter.Id itself. No field
 * has an initializer, so unset arrays and strings are null, numbers 0 and enums their 0 value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Radiology.Entities
{

	public class AssistantRadUser
	{
		public int Id;
		public string Username;
		public string AuthString;
	}

	public class AssistantMasterUser
	{
		public int MasterUserId;
		public string Username;
		public string AuthString;
		/// <summary>
		/// Nests the per-user accounts under one master account; when unset it is null rather than
		/// an empty array, so loops over it need a null check first.
		/// </summary>
		public AssistantRadUser[] Users;
	}

	public class LoginAssistResponse
	{
		public AssistantMasterUser User;
		public string ServiceMessage;
	}

	public class MasterAuthRequest
	{
		public string AuthString;
	}

	public class MasterEditRequest
	{
		public string OldAuthString;
		public string NewAuthString;
	}

	public class SetUserRequest
	{
		public int UserId;
		public string AuthString;
	}

	public class DeleteUserRequest
	{
		public int UserId;
	}

	public class UserData
	{
		public int UserId;
		public int ClientId;
		public string UserName;
		public bool Enable2FA;
		public int StaffId;
		public string FirstName;
		public string LastName;
		public string[] Permissions;
	}

	public class LoginRequest
	{
		public bool AutoLogin;
		public string AuthString;
		public string TwoFACode;
		public bool TwoFARemember;
		public string NewAuthString;
		public bool RemindTomorrow;
		public string ClientVersion;
		public string MachineName;
		public string OsVersion;
	}

	public class LoginResponse
	{
		public UserData User;
		public string ServerUrl;
		public string WebUrl;
		public string AuthString;
		public string Key;
		public Dictionaries Dictionaries;
		/// <summary>
		/// A plain Dictionary&lt;string, string&gt; built with no comparer, so key lookups are
		/// ordinal and case-sensitive.
		/// </summary>
		public Dictionary<string, string> ClientConfiguration;
		public string TwoFARememberKey;
	}

	public class Set2FARequest
	{
		public string AuthString;
		public string Key;
		public string Code;
	}

	public class LoginErrorResponse
	{
		/// <summary>
		/// An unset Code reads as LoginError.Unknown (0), so a missing code and an explicit Unknown
		/// cannot be told apart.
		/// </summary>
		public LoginError Code;
		public string UpdateUrl;
		public string Message;
	}

	public class Clinic
	{
		public int Id;
		public string Name;
		public bool IsObsolete;
	}

	public class Modality
	{
		public int Id;
		public string Name;
		public string Code;
		public bool IsHidden;
	}

	public class TeachingCollection
	{
		public int Id;
		public string Name;
	}

	public class ReadingTeam
	{
		public int Id;
		public string Name;
		public bool IsUserGroup;
	}

	/// <summary>
	/// Radiologists and Technicians share the Staff type, so which role a Staff entry has is known
	/// only from the array that holds it.
	/// </summary>
	public class Dictionaries
	{
		public Clinic[] Clinics;
		public Modality[] Modalities;
		public TeachingCollection[] TeachingCollections;
		public Staff[] Radiologists;
		public ReadingTeam[] ReadingTeams;
		public Staff[] Technicians;
	}

	public class Patient
	{
		public int Id;
		public string FirstName;
		public string LastName;
		public DateTime DateOfBirth;
		public string InsuranceNumber;
		public string MedicalRecordNumber;
		public Gender Gender;
	}

	public class ProcedureReference
	{
		public int Id;
		public string Name;
		public int[] PartsIds;
	}

	public class Procedure
	{
		public int Id;
		public int ProcedureRefId;
		public int EncounterId;
		public int ModalityId;
		public string Title;
		/// <summary>
		/// The assignment and technician ids are nullable so "none" is null, distinct from id 0;
		/// ProcedureRefId, EncounterId and ModalityId are plain ints and read 0 when unset.
		/// </summary>
		public int? AssignedDoctorId;
		public int? AssignedTeamId;
		public ProcedureStatus Status;
		public string AccessionNumber;
		public int? TechnicianId;
		public int? Technician2Id;
	}

	public class Encounter
	{
		public int Id;
		public DateTime Date;
		public int StaffId;
		public int ClinicId;
		public int PatientId;
		public int? TeachingCollectionId;
		public EmergencyStatus EmergencyCase;
		public bool IsParked;
		/// <summary>
		/// A raw byte with no enum attached, so nothing here limits it beyond the byte range 0–255.
		/// </summary>
		public byte CreationType;
		public string Billing;
	}

	public class EncounterNote
	{
		public int Id;
		public int EncounterId;
		public int StaffId;
		public string Note;
		public DateTime Date;
	}

	public class EncounterBilling
	{
		public int EncounterId;
		public string GridInfo;
		public string[] PanelInfo;
	}

	public class Claim
	{
		public string[] Codes;
		public int ProviderId;
		public string ProviderNumber;
	}

	public class EncounterClaims
	{
		public int EncounterId;
		public Claim[] Claims;
	}

	public class Staff
	{
		public int Id;
		public string FirstName;
		public string LastName;
		public string NamePrefix;
		public string Phone;
	}

	/// <summary>
	/// Each array may be null when unset. ProcedureReference is an array despite its singular name,
	/// and Staffs collects every staff record that the other arrays refer to by id.
	/// </summary>
	public class EncounterData
	{
		public Encounter[] Encounters;
		public Patient[] Patients;
		public Procedure[] Procedures;
		public ProcedureReference[] ProcedureReference;
		public EncounterNote[] EncounterNotes;
		public EncounterBilling[] BillingInfo;
		public EncounterClaims[] Claims;
		public Staff[] Staffs;
		public AddendumRequest[] AddendumRequests;
	}

	public class WorkListItem
	{
		/// <summary>
		/// Holds only the encounter id and a checksum; the full records for that id come from the
		/// EncounterData in WorkListData.Data.
		/// </summary>
		public int EncounterId;
		public long FileCheckSum;
	}

	public class AddendumRequest
	{
		public int Id;
		public int EncounterId;
		public int? AssignedDoctorId;
		public int? AssignedTeamId;
		public int StaffId;
		public string Content;
		public int[] ProcedureIds;
		public bool IsDraft;
	}

	public class WorkListData
	{
		public WorkListItem[] Items;
		public EncounterData Data;
	}

	public class WorkListInfoItem
	{
		public int TeamId;
		public EmergencyStatus Status;
		public int Count;
	}

	public class WorkListInfo
	{
		public WorkListInfoItem[] Items;
		public ReadingTeam[] Teams;
	}

	public class EncounterInfo
	{
		public EncounterData Data;
		public FileListData FilesData;
	}

	public class SignDocument
	{
		public int Id;
		public int FormId;
		public int EncounterId;
		public int? RadiologistId;
		public DateTime CreateDate;
		public string TextData;
		public DateTime? StatusTime;
	}

	public class SignListData
	{
		public int[] EncounterIds;
		public SignDocument[] Documents;
		public EncounterData Data;
	}

	/// <summary>
	/// Inherits every SearchFilter field, SharedId included. PeerFilter below repeats most of those
	/// fields by hand, lacks SharedId, and cannot be used where a SearchFilter is expected.
	/// </summary>
	public class PeerFilterEx : SearchFilter
	{
		public PeerFilterType PeerFilterType;
		public PeerScore[] PeerScores;
	}

	public class PeerFilter
	{
		public DateTime? FromDate;
		public DateTime? ToDate;
		public ProcedureStatus[] Statuses;
		public int[] ClinicIds;
		public int[] ModalityIds;
		public string PatStr;
		public string RefStr;
		public string RadStr;
		public string TechStr;
		public bool? IsEmergencyCase;
		public int? TeachingCollectionId;
		public string AccessionNumber;
		public PeerStatus[] PeerStatuses;
		public PeerReviewer[] PeerReviewers;
		public int[] PeerReviewees;
	}

	public class PeerListItem
	{
		public int ProcedureId;
		public int EncounterId;
		public PeerStatus Status;
		public int? ReviewerId;
		public int? RevieweeId;
		public PeerScore Score;
		public string Payload;
		public DateTime? ScoreDate;
	}

	public class PeerListData
	{
		public PeerListItem[] Items;
		public EncounterData Data;
	}

	public class SetEncounterAssignedRequest
	{
		public int[] EncounterIds;
		public int KeyId;
		public bool IsSharedTeam;
	}

	public class SetEncounterUserWorklistRequest
	{
		public int[] EncounterIds;
		public bool BackToShared;
	}

	public class ArchiveListItem
	{
		public int HistoryId;
		public int EncounterId;
		public DateTime OperationDate;
		public ProcedureStatus Status;
		public int[] ProcedureIds;
		public ArchiveAttachments Attachments;
	}

	public class ArchiveListData
	{
		public ArchiveListItem[] Items;
		public EncounterData Data;
	}

	public class SearchFilter
	{
		public DateTime? FromDate;
		public DateTime? ToDate;
		public ProcedureStatus[] Statuses;
		public int[] ClinicIds;
		public int[] ModalityIds;
		public string PatStr;
		public string RefStr;
		public string RadStr;
		public string TechStr;
		public bool? IsEmergencyCase;
		public int? TeachingCollectionId;
		public int? SharedId;
		public string AccessionNumber;
	}

	public class SearchListData
	{
		public int[] EncounterIds;
		public EncounterData Data;
	}

	public class FileData
	{
		public long Id;
		public FileType FileType;
		public DateTime CreateDate;
		public string FileExt;
		public int EncounterId;
		public int[] ProcedureIds;
	}

	public class DocumentData
	{
		/// <summary>
		/// A long here, while SaveDocumentRequest.DocumentId and FinishTaskReport.DocumentId are
		/// int?, so passing this id into those requests needs an explicit narrowing cast.
		/// </summary>
		public long Id;
		public FileType FileType;
		public DateTime CreateDate;
		public DocumentStatus SignStatus;
		public DateTime? StatusTime;
		public int? RadiologistId;
		public int EncounterId;
		public int[] ProcedureIds;
	}

	public class FileListData
	{
		public int EncounterId;
		public FileData[] Files;
		public DocumentData[] Documents;
		public Staff[] Staffs;
		public long FileCheckSum;
	}

	public class UpdateEncounterRequest
	{
		public int EncounterId;
		public EmergencyStatus EmergencyStatus;
		public int? TeachingCollectionId;
	}

	public class AddNoteRequest
	{
		public int EncounterId;
		public string Content;
	}

	public class AddNoteResponse
	{
		public EncounterNote Note;
		public Staff Owner;
	}

	public class SetDocumentStatusRequest
	{
		public int[] DocumentIds;
		public DocumentStatus Status;
	}

	public class SetEncounterParkedRequest
	{
		public int[] EncounterIds;
		public bool IsParked;
	}

	public class SetDocumentStatusResponse
	{
		public DocumentData[] Documents;
		public Staff Radiologist;
	}

	public class SetPeerStatusesRequest
	{
		public int[] ProcedureIds;
		/// <summary>
		/// A raw int rather than PeerStatus, so callers cast, e.g. (int)PeerStatus.Assigned gives
		/// 20; nothing here rejects values outside the enum.
		/// </summary>
		public int Status;
	}

	public class SetPeerReviewerRequest
	{
		public int[] ProcedureIds;
		public int? ReviewerId;
	}

	public class UpdatePeerResponse
	{
		public PeerListItem[] Items;
		public Staff[] Staffs;
	}

	public class ParkProcedureRequest
	{
		public int[] ProcedureIds;
		public bool SetFree;
	}

	public class ParkProcedureResponse
	{
		public int[] ProcedureIds;
	}

	public class UploadFileTask
	{
		public string TaskId;
		public int[] ProcedureIds;
		public FileType FileType;
	}

	public class QualityReview
	{
		/// <summary>
		/// QualityRating has no member at 0, so an unset Score holds 0, which matches no named
		/// rating; only 1 to 5 are defined.
		/// </summary>
		public QualityRating Score;
		public int? TechnicianId;
		public string Feedback;
	}

	public class DocumentFile
	{
		public long Id;
		/// <summary>
		/// A byte, so file numbers within one document range from 0 to 255.
		/// </summary>
		public byte Num;
		public string Data;
	}

	/// <summary>
	/// Carries the same document fields as SaveDocumentRequest except IsWorksheet, ProcedureIds and
	/// EncounterId, which the enclosing FinishTaskRequest supplies itself.
	/// </summary>
	public class FinishTaskReport
	{
		public int? DocumentId;
		public int FormId;
		public bool IsAddendum;
		public string TextData;
		public string DrawData;
		public DocumentFile[] Files;
		public DocumentStatus Status;
	}

	public class FinishTaskRequest
	{
		public string TaskId;
		public int EncounterId;
		public int[] ProcedureIds;
		public ProcedureStatus ProcedureStatus;
		/// <summary>
		/// Report and Review are references that stay null when not filled; AudioDuration reads 0
		/// when unset.
		/// </summary>
		public FinishTaskReport Report;
		public int AudioDuration;
		public string Note;
		public int[] SignedDocumentIds;
		public QualityReview Review;
	}

	public class SetQualityReviewRequest
	{
		public string TaskId;
		public int[] ProcedureIds;
		public QualityReview Review;
	}

	public class ProcedureStatusRequest
	{
		public int[] ProcedureIds;
		public ProcedureStatus Status;
	}

	public class SaveDocumentRequest
	{
		public int? DocumentId;
		public int FormId;
		public string TextData;
		public string DrawData;
		public DocumentFile[] Files;
		public bool IsWorksheet;
		public bool IsAddendum;
		public DocumentStatus Status;
		public int[] ProcedureIds;
		public int EncounterId;
	}

	/// <summary>
	/// Each member is a single bit, so they combine: Audio | Report is 3 and None means neither.
	/// Test a bit with (value &amp; Report) != 0, because 3 is not equal to Report.
	/// </summary>
	[Flags]
	public enum ArchiveAttachments
	{
		None = 0x00,
		Audio = 0x01,
		Report = 0x02,
	}

	public enum DocumentStatus
	{
		/// <summary>
		/// ToSign is 0, so an unset DocumentStatus field reads as ToSign, not Draft. Locked sits at
		/// 10, leaving a gap after Signed (3).
		/// </summary>
		ToSign = 0,
		Draft = 1,
		WillNotSign = 2,
		Signed = 3,
		Locked = 10,
	}

	public enum EmergencyStatus
	{
		/// <summary>
		/// Regular is 0, so an unset EmergencyStatus or EmergencyCase field reads as Regular.
		/// </summary>
		Regular = 0,
		Urgent = 1,
		STAT = 2,
	}

	public enum FileType
	{
		/// <summary>
		/// Values are neither contiguous nor in declaration order (Report, 70, is the lowest named
		/// nonzero value), so numeric comparisons do not follow the listed order, and casting other
		/// integers yields unnamed values.
		/// </summary>
		Unknown = 0,
		Reqsheet = 82,
		Worksheet = 87,
		Study = 83,
		Report = 70,
		HistoryReport = 72,
	}

	public enum Gender
	{
		/// <summary>
		/// Other is 0, so a Patient whose Gender was never set reads as Other.
		/// </summary>
		Other = 0,
		Male = 1,
		Female = 2,
	}

	public enum LoginError
	{
		Unknown = 0,
		PasswordExpired = 1,
		NeedAuthCode = 2,
		BlockedUser = 3,
		NeedUpdate = 4,
	}

	public enum PeerFilterType
	{
		MyWorklist = 0,
		AssignForReview = 1,
		PendingReview = 2,
		QAList = 3,
		Archive = 4,
	}

	public enum PeerReviewer
	{
		Unassigned = 0,
		Assigned = 1,
		Me = 2,
	}

	/// <summary>
	/// Each A/B pair shares a tens digit. Integer division by 10 maps 20 and 21 to 2, 30 and 31 to
	/// 3, Agree to 1 and Unassigned to 0.
	/// </summary>
	public enum PeerScore
	{
		Unassigned = 0,
		Agree = 10,
		DiscrepancyUnderstandableA = 20,
		DiscrepancyUnderstandableB = 21,
		DiscrepancyObviousA = 30,
		DiscrepancyObviousB = 31,
	}

	public enum PeerStatus
	{
		/// <summary>
		/// NotScheduled is 0, so an unset Status on a PeerListItem reads as NotScheduled.
		/// </summary>
		NotScheduled = 0,
		Pending = 10,
		Assigned = 20,
		NewReview = 30,
		Archived = 100,
	}

	/// <summary>
	/// Not marked Flags, yet Both (3) equals Left | Right numerically. Under a bitwise test, Toes
	/// (5) would also match Left and Fingers, so compare members by equality.
	/// </summary>
	public enum ProcedurePart
	{
		None = 0,
		Left = 1,
		Right = 2,
		Both = 3,
		Fingers = 4,
		Toes = 5,
	}

	/// <summary>
	/// Values rise in declaration order in steps of 100, with 450, 550 and 650 fitted between.
	/// Numeric comparison therefore follows the listed order, e.g. Dictated (500) &lt;
	/// TypistRejected (550) &lt; Transcribed (600). Five members carry a DescriptionAttribute with
	/// display text. The others have none, so code that reads the attribute must fall back to the
	/// member name for them.
	/// </summary>
	public enum ProcedureStatus
	{
		Unknown = 0,
		Referred = 100,
		Scheduled = 200,
		[Description( "Checked-in" )]
		CheckedIn = 300,
		[Description( "Images Attached" )]
		ImagesAttached = 400,
		[Description( "Reading Phys. Rejected" )]
		ReadingPhysRejected = 450,
		Dictated = 500,
		[Description( "Typist Rejected" )]
		TypistRejected = 550,
		Transcribed = 600,
		[Description( "On Hold" )]
		OnHold = 650,
		Finalized = 700,
		Archived = 800,
	}

	/// <summary>
	/// Starts at 1 and has no zero member; the ratings rise from LearningRequired (1) to Excellent
	/// (5).
	/// </summary>
	public enum QualityRating
	{
		LearningRequired = 1,
		ImproveNeeded = 2,
		ImproveOpportunity = 3,
		Good = 4,
		Excellent = 5,
	}

}
