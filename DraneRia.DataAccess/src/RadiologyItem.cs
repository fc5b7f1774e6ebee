namespace DraneRia.DataAccess
{
	public class RadiologyItem
	{ 
		// Patient assigned to Encounter...
        public Patient			Patient;

		// Main information about Encounter 
		// (non prioritized radiology part)...
		public Encounter		Encounter;

		// Patients prior studies from same condition as the study
		// Prioritized using the Advanced Radiology Priority Algorithm
		public Encounter[]		RelevantHistory;

		// Patients prior studies from different conditions then the study
		// Prioritized using the Advanced Radiology Priority Algorithm
		public Encounter[]		OtherHistory;

		// Magic number that reflects hashed on all downloaded data
		// Use that to test if any data is changed
		public long FileCheckSum;
	}
}
