/*
 * Requests that change encounters, three of which take an EncounterIds array so one call covers
 * many. The worklist reply returns WorkListItem records together with staff records.
 */
namespace ObnoRa.Client.Classes
{
    public class UpdateEncounterRequest
    {
        public int EncounterId;
        public EmergencyStatusEnum EmergencyStatus;
        /// <summary>
        /// A null TeachingCollectionId is dropped from JSON written with NullValueHandling.Ignore,
        /// so such output does not distinguish clearing it from not setting it.
        /// </summary>
        public int? TeachingCollectionId;
    }

    public class SetEncounterUserWorklistResponse
    {
        public WorkListItem[] Items;
        public Staff[] Staffs;
    }

    public class SetDocumentStatusRequest
    {
        public int[] DocumentIds;
        public DocumentStatus Status;
    }

    public class SetEncounterParkedRequest
    {
        public int[] EncounterIds;
        public bool IsParked;
    }

    public class SetEncounterAssignedRequest
    {
        public int[] EncounterIds;
        public int KeyId;
        public bool IsSharedTeam;
    }

    public class SetEncounterUserWorklistRequest
    {
        public int[] EncounterIds;
        public bool BackToShared;
    }
}
