/*
 * Adds note text to an encounter by id; the reply carries the note and a Staff owner.
 */
namespace ObnoRa.Client.Classes
{
    public class AddEncounterNoteRequest
    {
        public int EncounterId;
        public string Content;
    }

    public class AddEncounterNoteResponse
    {
        public EncounterNote Note;
        public Staff Owner;
    }
}
