/*
 * Document save payload holding text, drawing data and a status, tied to one encounter and a set
 * of procedure ids; DocumentId may be null.
 */
namespace ObnoRa.Client.Classes
{
    public class SaveDocumentRequest
    {
        public int? DocumentId;
        public int FormId;
        public string TextData;
        public string DrawData;
        public DocumentStatus Status;
        public bool IsWorksheet;
        public bool IsAddendum;
        public int EncounterId;
        public int[] ProcedureIds;
        public bool UpdateEncounterFiles;
    }
}
