using System;
using System.Collections.Generic;

namespace DraneRia.DataAccess
{
    /// <summary>
    /// Encounter (reqeust) info. In viewer terms "Encounter" is row from 
    /// DC_Request table and Radiology is row from PC_Procedure table. That is,
    /// encounter is cluster for procedures, and the priority is from procedures.
    /// </summary>
    public class Encounter
    {
        public int Id;

        public EncounterEmergencyStatus	EmergencyCase;

        public TeachingCollection TeachingCollection;

        public DateTime Date;

        public Clinic Clinic;

        /// <summary>
        /// Procedures that belong to this encounter; the encounter's priority comes from them.
        /// </summary>
        public List<Procedure>	Procedures;

        public List<ProcedureBodyPart> ProcedureBodyParts;

        public Staff ReferingPhysician;

        public List<EncounterNote> Notes;
        
        /// <summary>
        /// The field name is spelled this way; renaming it changes the serialized member name.
        /// </summary>
        public BillingInfo BillinInfo;

		/// <summary>
		/// Addendum request per radiology
		/// </summary>
		public AddendumRequest[]	AddendumRequests;

		/// <summary>
		/// Флаг того что Енкаунтер отложен в отдельный список, и ну его из Общего списка...
		/// </summary>
		public bool IsParked;

		/// <summary>
		/// Параметр говорит, если Енкаунтер создался в нашей системе, а не получен внешним путем.
		/// </summary>
		public EncounterCreationType CreationType;
	}
}
