/*
 * An encounter request with a nullable release target, answered by one worklist item and the staff
 * records it may refer to.
 */
namespace ObnoRa.Client.Classes
{
    public class CheckEncounterRequest
    {
        public int EncounterId;
        public bool ToWorklist;
        public int? ReleaseToSharedId;
    }

    public class CheckEncounterResponse
    {
        public WorkListItem Data;
        public Staff[] Staffs;
    }
}
