/*
 * The payload for finishing procedures of one encounter: the chosen FinishState plus optional
 * note, audio, document and quality review parts, each a nested object that may be left null.
 */
namespace ObnoRa.Client.Classes
{
    public class AudioData
    {
        public int Duration;
        public string FilePath;
    }

    public class DocumentData
    {
        public int? DocumentId;
        public int FormId;
        public bool IsAddendum;
        public string TextData;
        public string DrawData;
        public DocumentStatus Status;
    }

    public class QualityReviewData
    {
        public int? TechnicianId;
        public int Score;
        public string Feedback;
    }

    public class FinishProceduresRequest
    {
        public int EncounterId;
        public int[] ProcedureIds;
        /// <summary>
        /// Status takes a FinishState, whose values equal the matching ProcedureStatus numbers.
        /// </summary>
        public FinishState Status;
        public string Note;
        public AudioData AudioData;
        public DocumentData Document;
        public int[] SignedDocumentIds;
        public QualityReviewData Review;
    }
}
