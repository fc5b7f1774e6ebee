/*
 * Search filters and result pages. SearchRequest holds optional filters and a range, PeerRequest
 * adds peer filters to every inherited field, and each list reply pairs WorkListItem records with
 * a type-specific list and Staff records.
 */
namespace ObnoRa.Client.Classes
{
    public class SearchRange
    {
        public int RecordIndex;
        public int RecordCount;
    }

    public class SearchRequest
    {
        /// <summary>
        /// Filters are arrays, nullable values and strings, so any left null are dropped from JSON
        /// written with NullValueHandling.Ignore.
        /// </summary>
        public int[] ClinicIds;
        public int[] ModalityIds;
        public ProcedureStatus[] ProcedureStatuses;
        public bool? IsEmergency;
        public string Patient;
        public string Referrer;
        public string Radiologist;
        public string Technician;
        public int? TeachingId;
        public int? SharedId;
        public System.DateTime? ServiceDateFrom;
        public System.DateTime? ServiceDateTo;
        public string AccessionNumber;
        public SearchRange Range;
    }

    /// <summary>
    /// Json.NET writes inherited public fields too, so a PeerRequest carries all SearchRequest
    /// filters as well.
    /// </summary>
    public class PeerRequest : SearchRequest
    {
        public int PeerFilter;
        public int[] PeerScores;
    }

    public class SearchListData
    {
        public WorkListItem[] Worklist;
        public Staff[] Staffs;
    }

    public class PeerListItem
    {
        public int ProcedureId;
        public int Status;
        /// <summary>
        /// Nullable ReviewerId and RevieweeId may match Id values in an accompanying Staffs array.
        /// </summary>
        public int? ReviewerId;
        public int? RevieweeId;
        public string Payload;
        public int Score;
        public System.DateTime? ScoreDate;
    }

    public class PeerListData
    {
        public WorkListItem[] Worklist;
        public PeerListItem[] PeerList;
        public Staff[] Staffs;
    }

    public class ArchiveListItem
    {
        public int HistoryId;
        public int EncounterId;
        public System.DateTime OperationDate;
        public int Status;
        public int[] ProcedureIds;
        public int Attachments;
    }

    public class ArchiveListData
    {
        public WorkListItem[] Worklist;
        public ArchiveListItem[] ArchiveList;
        public Staff[] Staffs;
    }

    public class SignDocument
    {
        public int Id;
        public int FormId;
        public int EncounterId;
        public int? RadiologistId;
        public System.DateTime CreateDate;
        public string TextData;
        public System.DateTime? StatusTime;
    }

    public class SignListData
    {
        public WorkListItem[] Worklist;
        public SignDocument[] SignList;
        public Staff[] Staffs;
    }
}
