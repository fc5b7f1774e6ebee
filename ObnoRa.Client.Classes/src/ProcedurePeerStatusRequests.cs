/*
 * Batch requests that set status, quality rating, peer status or reviewer on procedures listed by
 * id, and a reply pairing peer list items with staff records.
 */
namespace ObnoRa.Client.Classes
{
    public class SetProcedureStatusRequest
    {
        public int[] ProcedureIds;
        public ProcedureStatus Status;
    }

    public class SetQualityRatingRequest
    {
        public int[] ProcedureIds;
        public int EncounterId;
        public QualityReviewData Review;
    }

    public class SetPeerStatusRequest
    {
        public int[] ProcedureIds;
        /// <summary>
        /// Status is a plain int here, not ProcedureStatus.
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
}
