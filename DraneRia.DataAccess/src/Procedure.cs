/*
 * One procedure of an encounter, with its reading physician, team, technicians, flags, title and
 * modality. Two procedures are equal when they match on id, lock state, reading physician and
 * team.
 */
namespace DraneRia.DataAccess
{
    /// <summary>
    /// Single procedure from opened encounter (patient's visit, or position from work
    /// list.
    /// </summary>
    public class Procedure
    {
        public int Id;

        public string AccessionNumber;

        public Staff ReadingPhysician;

        public ReadingTeam ReadingTeam;

        public Staff Technician1;

        public Staff Technician2;

        public bool IsLocked;

        public bool IsShared;

        public bool IsArchived;

        public string Title;
        public Modality Modality;

        public override bool Equals(object obj)
        {
            var proc2 = obj as Procedure;
            // A null ReadingPhysician counts as DataTranslator.CurrentStaffId and a null
            // ReadingTeam as id 0, so a procedure with no physician equals one assigned that staff
            // id. The accession number, technicians, shared and archived flags, title and modality
            // are ignored.
            return (proc2 != null && Id == proc2.Id && IsLocked == proc2.IsLocked &&
                    ((ReadingPhysician == null ? DataTranslator.CurrentStaffId : ReadingPhysician.Id) == (proc2.ReadingPhysician == null ? DataTranslator.CurrentStaffId : proc2.ReadingPhysician.Id)) &&
                    ((ReadingTeam == null ? 0 : ReadingTeam.Id) == (proc2.ReadingTeam == null ? 0 : proc2.ReadingTeam.Id))
                );
        }

        /// <summary>
        /// Uses Id alone, which Equals also requires to match, so equal procedures always share a
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }
    }
}
