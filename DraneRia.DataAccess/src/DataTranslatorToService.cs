/*
 * Converts DataAccess business enums and download requests back into ObnoRa client types, the
 * reverse of the ServiceToBusiness converters. Each switch sends values without a case to a fixed
 * fallback member.
 */
using System.Linq;
using ObnoRa.Client.Classes;

namespace DraneRia.DataAccess
{
    internal static partial class DataTranslator
    {
        public static EmergencyStatusEnum BusinessToService(EncounterEmergencyStatus from)
        {
            switch (from)
            {
                case EncounterEmergencyStatus.Urgent: return EmergencyStatusEnum.Urgent;
                case EncounterEmergencyStatus.STAT: return EmergencyStatusEnum.STAT;
                default: return EmergencyStatusEnum.Regular;
            }
        }

        /// <summary>
        /// Business Unknown and Archived both fall to Archived, so Unknown does not survive a round
        /// trip. RadiologistRejected is sent as DiagnostRejected.
        /// </summary>
        public static ProcedureStatus BusinessToService(ProcedureStatusEnum from)
        {
            switch (from)
            {
                case ProcedureStatusEnum.CheckedIn: return ProcedureStatus.CheckedIn;
                case ProcedureStatusEnum.RadiologistRejected: return ProcedureStatus.DiagnostRejected;
                case ProcedureStatusEnum.Dictated: return ProcedureStatus.Dictated;
                case ProcedureStatusEnum.Finalized: return ProcedureStatus.Finalized;
                case ProcedureStatusEnum.ImagesAttached: return ProcedureStatus.ImagesAttached;
                case ProcedureStatusEnum.OnHold: return ProcedureStatus.OnHold;
                case ProcedureStatusEnum.TypistRejected: return ProcedureStatus.TypistRejected;
                default: return ProcedureStatus.Archived;
            }
        }

        /// <summary>
        /// Rejected is both an explicit case and the fallback, so any unlisted state is sent as
        /// Rejected.
        /// </summary>
        public static ObnoRa.Client.Classes.FinishState BusinessToService(DraneRia.DataAccess.FinishState from)
        {
            switch (from)
            {
                case DraneRia.DataAccess.FinishState.Rejected: return ObnoRa.Client.Classes.FinishState.Rejected;
                case DraneRia.DataAccess.FinishState.Dictated: return ObnoRa.Client.Classes.FinishState.Dictated;
                case DraneRia.DataAccess.FinishState.Finalized: return ObnoRa.Client.Classes.FinishState.Finalized;
                default: return ObnoRa.Client.Classes.FinishState.Rejected;
            }
        }

        /// <summary>
        /// This mirrors the incoming DocumentStatus converter: Locked and any unlisted value go out
        /// as Locked.
        /// </summary>
        public static ObnoRa.Client.Classes.DocumentStatus BusinessToService(DraneRia.DataAccess.DocumentStatus from)
        {
            switch (from)
            {
                case DraneRia.DataAccess.DocumentStatus.Draft: return ObnoRa.Client.Classes.DocumentStatus.Draft;
                case DraneRia.DataAccess.DocumentStatus.Signed: return ObnoRa.Client.Classes.DocumentStatus.Signed;
                case DraneRia.DataAccess.DocumentStatus.ToSign: return ObnoRa.Client.Classes.DocumentStatus.ToSign;
                case DraneRia.DataAccess.DocumentStatus.WillNotSign: return ObnoRa.Client.Classes.DocumentStatus.WillNotSign;
                default: return ObnoRa.Client.Classes.DocumentStatus.Locked;
            }
        }

        /// <summary>
        /// Only Id and HistoryReports are copied into the service request.
        /// </summary>
        public static ObnoRa.Client.Classes.DownloadEncounter BusinessToService(DownloadEncounter from)
        {
            return new ObnoRa.Client.Classes.DownloadEncounter()
            {
                Id = from.Id,
                HistoryReports = from.HistoryReports
            };
        }
    }
}
