/*
 * Archive records: an operation on one encounter with its date, status, affected procedure ids and
 * audio and report flags, and a worklist item that carries that operation.
 */
using System;

namespace DraneRia.DataAccess
{
	public class RadiologyArhiveOperation
	{
		public int EncounterId;

		public DateTime OperationDate;

		public ProcedureStatusEnum Status;

		public int[]	ProcedureIds;

		public bool HaveAudio;

		public bool HaveReport;
	}

	public class RadiologyItemArchive : RadiologyItem
	{
		public RadiologyArhiveOperation	Operation;
	}
}
