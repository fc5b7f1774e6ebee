/*
 * Holds an addendum request for a set of procedures: the target physician or team, the content and
 * a draft flag. Equals decides whether two requests match.
 */
namespace DraneRia.DataAccess
{
    public class AddendumRequest
    {
        public int Id;
        public int? ReadingPhysicianId;
        public bool AssignedToUser;
        public string Content;
        public ReadingTeam ReadingTeam;
		public Staff Staff;
		public bool IsDraft;
		public int[] ProcedureIds;

        public override bool Equals(object obj)
        {
            var etc = obj as AddendumRequest;

            return (etc != null && Id == etc.Id && IsDraft == etc.IsDraft &&
                ((ReadingPhysicianId == null ? DataTranslator.CurrentStaffId : ReadingPhysicianId.Value) == (etc.ReadingPhysicianId == null ? DataTranslator.CurrentStaffId : etc.ReadingPhysicianId.Value)) &&
                ((ReadingTeam == null ? 0 : ReadingTeam.Id) == (etc.ReadingTeam == null ? 0 : etc.ReadingTeam.Id)) &&
                ((Content ?? string.Empty).Equals(etc.Content ?? string.Empty))
                );
        }
    }
}
