using System;
using System.ComponentModel;

namespace DraneRia.DataAccess
{
  public enum AutoFetchType
  {
    /// <summary>
    /// Set to -1 so the members after it number from 0: WorklistHistory = 0, up to Manual = 3.
    /// </summary>
    Unknown = -1,
    WorklistHistory,
    WorklistRelevantHistory,
    WorklistOnly,
    Manual,
    /// <summary>
    /// The viewer's download menus (not sent to the provider): the selected studies, the STAT
    /// ones, or all of the list.
    /// </summary>
    Selected,
    Stat,
    All
  }


  public enum BodyPartKind
  {
    None = 0,
    Left = 76,
    Right = 82,
    Both = 66,
    Fingers = 70,
    Toes = 84,
  }


  public enum FinishState
  {
    Rejected,
    Dictated,
    Finalized,
  }

  /// <summary>
  /// Type of file
  /// </summary>
  public enum FileType
  {
    /// <summary>Unknown file</summary>
    Unknown,
    /// <summary>Audio file</summary>
    Audio,
    /// <summary>Report</summary>
    Report,
    /// <summary>Requisition sheet</summary>
    Reqsheet,
    /// <summary>Study file</summary>
    Study,
    /// <summary>Worksheet</summary>
    Worksheet,
    /// <summary>Previous report</summary>
    HistoryReport,
    /// <summary>Presentation state (annotations) of a study, kept by the viewer</summary>
    DicomPresentation,
    /// <summary>DICOM structured report</summary>
    StructReport,
    /// <summary>A picture file opened from the local disk</summary>
    IMG
  }



  public enum ImageSeriesType
  {
    [Description("Final Report")]
    FinalReport = 0,
    /// <summary>
    /// The newline splits this label over two lines wherever the text is shown as is.
    /// </summary>
    [Description("Electronic\nWorksheet")]
    ElectronicWorksheet = 1,
    Document = 2,
    Study = 3,
    [Description("History Report")]
    HistoryReport = 4 ,
    Unknown = 5,
    // The viewer's own series kinds (no counterpart in the provider's data).
    [Description("Annotations")]
    DicomPresentation = 6,
    [Description("Structured Report")]
    StructReport = 7,
    [Description("PDF")]
    Pdf = 8,
    [Description("External DICOM")]
    ExternalDicom = 9,
    Xrd = 10,
    [Description("Local DICOM")]
    LOCAL_DICOM = 11
  }

  
  public enum LoginError
  {
    Unknown,
    PasswordExpired,
    NeedAuthCode,
    BlockedUser,
    NeedUpdate,
    /// <summary>
    /// The new password of a password change was refused.
    /// </summary>
    NewPasswordNotAccepted,
  }

  


  public enum EncounterEmergencyStatus
  {
    /// <summary>
    /// Values rise with urgency, so comparing them numerically orders Regular &lt; Urgent &lt;
    /// STAT.
    /// </summary>
    STAT = 2,
    Urgent = 1,
    Regular = 0
  }

  /// <summary>
  /// Each member's value equals the minutes in its description, e.g. Minute_15 = 15.
  /// </summary>
  public enum UpdateIntervalEnum
  {
    Unknown = 0,

    [Description("Every 1 minute")]
    Minute_1 = 1,
    [Description("Every 5 minutes")]
    Minute_5 = 5,
    [Description("Every 10 minutes")]
    Minute_10 = 10,
    [Description("Every 15 minutes")]
    Minute_15 = 15,
    [Description("Every 30 minutes")]
    Minute_30 = 30
  }



  public enum DownloadState
  {
    None = 0,
    Waiting,
    Downloading,
    Failed,
    Ready,
    ReadyHistory
  }

  public enum DocumentStatus
  {
    ToSign = 0,
    Draft = 1,
    WillNotSign = 2,
    Signed = 3,
    /// <summary>
    /// The provider's Saved (a worksheet draft still being edited).
    /// </summary>
    InProgress = 4,
    /// <summary>
    /// No status yet (a series that is not a document).
    /// </summary>
    Unknown = -1,
    /// <summary>
    /// Locked stands apart at 10; the gap leaves 5 to 9 free.
    /// </summary>
    Locked = 10
  }

  /// <summary>
  /// Ready is 0, so HasFlag(Ready) is true for every value; test for readiness with == Ready. Other
  /// flags combine, e.g. Empty | Cancel = 9.
  /// </summary>
  [Flags]
  public enum DocumentDataState
  {
    Ready = 0,
    Empty = 1 << 0,
    NotComplete = 1 << 1,
    FieldBrackets = 1 << 2,
    Cancel = 1 << 3,
    // What the viewer asks of the report page (TypingReport.GetDocumentData): the typed text, its
    // signature, and authentication when the study is finalized.
    None = 0,
    Typing = 1 << 4,
    Signed = 1 << 5,
    Authenticated = 1 << 6
  }



  public enum PeerAccess
  {
    None = 0,
    WorkflowManager,
    QualityAssurance
  }

  public enum PeerFilterType
  {
    [Description("My Worklist")]
    MyWorklist = 0,
    [Description("Assign for Review")]
    AssignForReview,
    [Description("Pending Review")]
    PendingReview,
    [Description("QA List")]
    QAList,
    [Description("PR Archive")]
    Archive,
    // Lists of the QA user where the reviewer can still be changed.
    [Description("Teaching")]
    Teaching,
    [Description("Completed")]
    Completed,
    [Description("Completed (not peer)")]
    CompletedNP
  }

  public enum PeerScore
  {
    Unassigned = 0,
    /// <summary>
    /// The Description holds the displayed score code; the numeric value keeps the score group in
    /// its tens digit.
    /// </summary>
    [Description("1")]
    Agree = 10,
    [Description("2A")]
    DiscrepancyUnderstandableA = 20,
    [Description("2B")]
    DiscrepancyUnderstandableB = 21,
    [Description("3A")]
    DiscrepancyObviousA = 30,
    [Description("3B")]
    DiscrepancyObviousB = 31
  }

  public enum PeerStatus
  {
    [Description("Not Scheduled")]
    NotScheduled = 0,
    Pending = 10,
    /// <summary>
    /// The service's value for a review with a reviewer set.
    /// </summary>
    Assigned = 20,
    [Description("New Review")]
    NewReview = 30,
    Archived = 100
  }

  /// <summary>
  /// Values are not contiguous (1 and 5 are unused), so keep explicit numbers when adding members.
  /// </summary>
  public enum ProcedureStatusEnum
  {
    Unknown = 0,
    [Description("Checked-in")]
    CheckedIn = 2,
    [Description("Images attached")]
    ImagesAttached = 3,
    Dictated = 4,
    Finalized = 6,
    Archived = 7,
    [Description("Rejected by Reading Physician")]
    RadiologistRejected = 8,
    [Description("Rejected by Typist")]
    TypistRejected = 9,
    [Description("On Hold")]
    OnHold = 10
  }

  public enum ReviewScore
  {
    None = 0,

    [Description("Additional Learning Required")]
    LearningRequired,

    [Description("Improvement needed")]
    ImprovementNeeded,

    [Description("Improvement opportunity")]
    ImprovementOpportunity,

    [Description("Good job")]
    GoodJob,

    [Description("Excellent")]
    Excellent
  }


  /// <summary>
  /// Byte-backed, so values must stay within 0 to 255.
  /// </summary>
  public enum EncounterCreationType : byte
  {
    ByUser = 0,
    Import = 1,
    Repository = 2
  }

}
