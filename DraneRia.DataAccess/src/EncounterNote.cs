/*
 * A note on an encounter with its author, text and date; equality depends only on Id and the note
 * text.
 */
namespace DraneRia.DataAccess
{
    public class EncounterNote
    {
        public int Id;
        public Staff Staff;
        public string Note;
        public System.DateTime Date;

        public override bool Equals(object obj)
        {
            var etc = obj as EncounterNote;

            return (etc != null && Id == etc.Id && Note == etc.Note);
        }

        /// <summary>
        /// Uses Id alone, which Equals also requires to match, so equal notes get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }
    }
}
