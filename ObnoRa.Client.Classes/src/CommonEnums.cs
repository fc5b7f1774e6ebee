/*
 * Enumerations whose numeric values are the stored and sent form. Several declare alias names that
 * share a value with an earlier member, so two names compare equal and round-trip as the same
 * number.
 */
namespace ObnoRa.Client.Classes
{
    public enum EmergencyStatusEnum
    {
        Regular = 0,
        Urgent = 1,
        STAT = 2
    }

    /// <summary>
    /// Because aliases share values, DontDownload and None are both 0, so a state read back as 0
    /// may print as either name through Enum.ToString.
    /// </summary>
    public enum DownloadState
    {
        None = 0,
        Waiting = 1,
        Downloading = 2,
        Failed = 3,
        Ready = 4,
        ReadyHistory = 5,
        // The provider's (006) names for the same states.
        DontDownload = None,
        Queued = Waiting,
        Processing = Downloading,
        ProcessDownload = Ready,
        Completed = ReadyHistory
    }

    public enum DownloadStatus
    {
        Failed = -1,
        Undefined = 0,
        Succeed = 1,
        // The provider's (006) names: a file not yet downloaded is queued, a failed one is an error.
        None = Undefined,
        DontDownload = Undefined,
        Queued = Undefined,
        Error = Failed,
        Ready = Succeed,
        Downloaded = Succeed
    }

    public enum FileType
    {
        Unknown = 0,
        /// <summary>
        /// Values are character codes, so a letter cast to FileType maps directly: (FileType)'S' is
        /// Study, also named Dicom.
        /// </summary>
        Reqsheet = 'R',
        Worksheet = 'W',
        Study = 'S',
        Audio = 'A',
        Report = 'F',
        HistoryReport = 'H',
        // The provider's (006) kinds: its DICOM images are the studies.
        Dicom = Study,
        Original = 'O',
        Video = 'V',
        Image = 'I',
    }

    public enum DocumentStatus
    {
        ToSign = 0,
        Draft = 1,
        WillNotSign = 2,
        Signed = 3,
        Saved = 4,
        Locked = 10,
    }

    public enum ProcedureStatus
    {
        Referred = 100,
        Scheduled = 200,
        CheckedIn = 300,
        ImagesAttached = 400,
        DiagnostRejected = 450,
        Dictated = 500,
        TypistRejected = 550,
        Transcribed = 600,
        OnHold = 650,
        Finalized = 700,
        Archived = 800
    }

    /// <summary>
    /// Values match ProcedureStatus, so (ProcedureStatus)FinishState.Rejected is DiagnostRejected
    /// (450).
    /// </summary>
    public enum FinishState
    {
        Rejected = 450,
        Dictated = 500,
        Finalized = 700
    }

    public enum BodyPartEnum
    {
        None,
        Left,
        Right,
        Both,
        Fingers,
        Toes,
    }
}
