/*
 * Source and destination paths plus the encounter and procedure ids for an upload.
 */
namespace ObnoRa.Client.Classes
{
    public class UploadFileRequest
    {
        public string SourceFile;
        public string DestFile;
        public int EncounterId;
        public int[] ProcedureIds;
    }
}
